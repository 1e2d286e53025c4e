/*
 * Reads the XML config file and turns it into the list of actions the program runs. It first
 * builds the built-in actions under DefaultActions, one per section whose active flag is set, and
 * binds each to properties on the shared Config.Instance so the action follows vehicle state such
 * as speed or lock state. It then builds a CustomAction for each child of CustomActions from its
 * enable and disable condition lists and its job list. Conditions and send-message jobs are both
 * built from IBusMessage elements, either raw src/dst/data bytes or a named existing telegram.
 * Every action receives the caller's addJobToList callback so it can queue jobs later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using DradeRix;
using DradeRix.Action;
using DradeRix.Enum;
using DradeRix.Job;
using DradeRix.Message;
using System.Xml;
using CommonStrings = DradeRix.CommonStrings;

namespace BravaTia
{
    /// <summary>  Reads the Config and generates the requested actions. </summary>
    class ActionMarkler : ConfigBase
    {
        /// <summary>
        /// Shared instance that GetActionList uses; it is created when the type is first used.
        /// </summary>
        public static ActionMarkler Instance = new ActionMarkler();
        /// <summary>
        /// Type name used as the prefix of the method name attached to each log message.
        /// </summary>
        private readonly string CLASS_NAME;

        public ActionMarkler()
        {
            this.CLASS_NAME = typeof(ActionMarkler).ToString();
        }

        #region ReadConfig

        /// <summary>
        /// Entry point for callers, which always get a list and never null: an empty list stands
        /// for an unreadable file, a missing logic element, or a config that produced no action.
        /// </summary>
        public static List<DradeRix.Action.iAction> GetActionList(Action<DradeRix.Job.iJob> addJobToList)
        {
            return Instance.GetActionListInternal(addJobToList) ?? new List<DradeRix.Action.iAction>();
        }

        /// <summary>
        /// Builds the default actions first and the custom actions second, so the list keeps that
        /// order. Returns null, never an empty list, when the file cannot be loaded, the logic
        /// element is missing or empty, or nothing was built.
        /// </summary>
        private List<DradeRix.Action.iAction> GetActionListInternal(Action<DradeRix.Job.iJob> addJobToList)
        {
            string CMETH_NAME = CLASS_NAME + ".GetActionListInternal";
            List<DradeRix.Action.iAction> actionList = new List<DradeRix.Action.iAction>();

            // --- open config File
            XmlDocument configDoc = new XmlDocument();
            // Any exception from Load, whether the file is missing or the XML is malformed, ends
            // in the same log entry and a null result.
            try
            {
                configDoc.Load(CommonStrings.Texts.ConfigFilePath);
            }
            catch (Exception)
            {
                Logger.Log(new LogMessage("cant find config file @ " + CommonStrings.Texts.ConfigFilePath, eLogLvl.eERROR, CMETH_NAME));
                return null;
            }
            // Only the first garravan.interface.logic element is used; it must have at least one
            // child.
            XmlNode cActionNode = configDoc.GetElementsByTagName("garravan.interface.logic").Item(0);

            // A logic element with no children defines no actions, so nothing further is read.
            if (cActionNode == null || cActionNode.ChildNodes.Count < 1)
            {
                Logger.Log(new LogMessage("cant find CustomActionNode --> No CustomAction defined" + CommonStrings.Texts.ConfigFilePath, eLogLvl.eERROR, CMETH_NAME));
                return null;
            }
            // --- default Actions
            XmlNode defaultActions = null;
            // The result of HandleConfig is not used here; the null check below decides whether
            // default actions are built.
            HandleConfig(XMLHelper.FirstChild(cActionNode, "DefaultActions", ref defaultActions), "DefaultActions", defaultActions);
            if (defaultActions != null)
            {
                // --- ActionPdcHandling
                XmlNode sectionNode = null;
                // Declared ahead of the sections because the Obc action is created outside any
                // section check.
                ActionObcHandling actionObc;

                if (HandleConfig(XMLHelper.FirstChild(defaultActions, "PDC", ref sectionNode), "PDC", sectionNode))
                {
                    // Starting values that reach the constructor unless the Read calls below
                    // overwrite them.
                    int threshold = 30;
                    int timeout = 20000;

                    // Starts false, so the PDC action is built only when reading the active
                    // element sets it to true.
                    bool active = false;

                    HandleConfig(XMLHelper.FirstChild(sectionNode, "active", ref active), "active", active);
                    // --- only build action when active
                    if (active)
                    {
                        // Threshold and TimeOut are read only for an active section.
                        HandleConfig(XMLHelper.Read(sectionNode, "Threshold", ref threshold), "Threshold", threshold);
                        HandleConfig(XMLHelper.Read(sectionNode, "TimeOut", ref timeout), "TimeOut", timeout);

                        // The PDC action receives the SSH address and login from Config's static
                        // values, together with the threshold and timeout read above.
                        ActionPdcHandling actionPdc = new ActionPdcHandling(addJobToList, Config.SSHAddress, Config.PiUser, Config.PiPassword, threshold, timeout);

                        // Speed and IgnitionState use BindOneWay, while PiIsActive uses Bind
                        // instead.
                        BindingHelper.BindOneWay(Config.Instance, "Speed", actionPdc, "Speed");
                        BindingHelper.Bind(Config.Instance, "PiIsActive", actionPdc, "PiIsActive");
                        BindingHelper.BindOneWay(Config.Instance, "IgnitionState", actionPdc, "IgnitionState");

                        actionList.Add(actionPdc);
                    }
                }
                // --- ActionComfortBlink
                sectionNode = null;
                if (HandleConfig(XMLHelper.FirstChild(defaultActions, "ComfortBlink", ref sectionNode), "ComfortBlink", sectionNode))
                {
                    // Unlike the PDC section, BlinkinTime and CorneringTime are read before the
                    // active check, so they are read even when the section is inactive.
                    bool active = false;
                    // Starting values of 2100 for BlinkinTime and 0 for CorneringTime are passed
                    // on unless the Read calls overwrite them.
                    int blinkinTime = 2100;
                    int corneringTime = 0;

                    HandleConfig(XMLHelper.FirstChild(sectionNode, "active", ref active), "active", active);
                    HandleConfig(XMLHelper.Read(sectionNode, "BlinkinTime", ref blinkinTime), "BlinkinTime", blinkinTime);
                    HandleConfig(XMLHelper.Read(sectionNode, "CorneringTime", ref corneringTime), "CorneringTime", corneringTime);

                    // --- only build action when active
                    if (active)
                    {
                        // The comfort blink action gets no bindings to Config.Instance, only the
                        // car model and the two times.
                        ActionComfortBlink actionComfortBlink = new ActionComfortBlink(addJobToList, Config.CarModel, blinkinTime, corneringTime);
                        actionList.Add(actionComfortBlink);
                    }
                }
                // --- ActionObcHandling

                actionObc = new ActionObcHandling(addJobToList, Config.CarModel, Config.SSHAddress, Config.PiUser, Config.PiPassword);

                // The Obc action is built and added whenever DefaultActions exists; no section or
                // active flag is checked for it.
                BindingHelper.BindOneWay(Config.Instance, "PiIsActive", actionObc, "PiIsActive");
                actionList.Add(actionObc);

                // --- ActionLightShow
                sectionNode = null;
                if (HandleConfig(XMLHelper.FirstChild(defaultActions, "LightShow", ref sectionNode), "LightShow", sectionNode))
                {
                    bool onCarClose = false;
                    bool onCarOpen = false;
                    bool active = false;
                    // Starting factor of 1, passed on unless EnableTimeFactor is read.
                    int enableTimeFactor = 1;

                    HandleConfig(XMLHelper.FirstChild(sectionNode, "active", ref active), "active", active);
                    // --- only build action when active
                    if(active)
                    {
                        // Both trigger flags start false, so a section that sets neither builds a
                        // light show with both triggers off.
                        HandleConfig(XMLHelper.FirstChild(sectionNode, "OnCarClose", ref onCarClose), "OnCarClose", onCarClose);
                        HandleConfig(XMLHelper.FirstChild(sectionNode, "OnCarOpen", ref onCarOpen), "OnCarOpen", onCarOpen);
                        HandleConfig(XMLHelper.Read(sectionNode, "EnableTimeFactor", ref enableTimeFactor), "EnableTimeFactor", enableTimeFactor);

                        ActionLightShow actionLightShow = new ActionLightShow(addJobToList, Config.CarModel, enableTimeFactor, onCarOpen, onCarClose);

                        // CarIsUnlocked is how the light show sees the car opening or closing.
                        BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", actionLightShow, "CarIsUnlocked");

                        actionList.Add(actionLightShow);
                    }
                }
                // --- ActionExpandMirrors
                sectionNode = null;
                // Same structure as the light show section: an active flag, then the two trigger
                // flags, then a one-way CarIsUnlocked binding.
                if (HandleConfig(XMLHelper.FirstChild(defaultActions, "ExpandMirrors", ref sectionNode), "ExpandMirrors", sectionNode))
                {
                    bool onCarClose = false;
                    bool onCarOpen = false;
                    bool active = false;

                    HandleConfig(XMLHelper.FirstChild(sectionNode, "active", ref active), "active", active);
                    // --- only build action when active
                    if(active)
                    {
                        // The trigger flags are read only for an active section; each one stays
                        // false unless reading sets it.
                        HandleConfig(XMLHelper.FirstChild(sectionNode, "OnCarClose", ref onCarClose), "OnCarClose", onCarClose);
                        HandleConfig(XMLHelper.FirstChild(sectionNode, "OnCarOpen", ref onCarOpen), "OnCarOpen", onCarOpen);

                        ActionExpandMirrors actionML = new ActionExpandMirrors(addJobToList, Config.CarModel, onCarOpen, onCarClose);

                        BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", actionML, "CarIsUnlocked");

                        actionList.Add(actionML);
                    }
                }
                // --- ActionCollapseMirrors
                sectionNode = null;
                // Mirror collapsing is configured the same way as mirror expanding, but in its own
                // CollapseMirrors section.
                if (HandleConfig(XMLHelper.FirstChild(defaultActions, "CollapseMirrors", ref sectionNode), "CollapseMirrors", sectionNode))
                {
                    bool onCarClose = false;
                    bool onCarOpen = false;
                    bool active = false;

                    HandleConfig(XMLHelper.FirstChild(sectionNode, "active", ref active), "active", active);
                    // --- only build action when active
                    if (active)
                    {
                        HandleConfig(XMLHelper.FirstChild(sectionNode, "OnCarClose", ref onCarClose), "OnCarClose", onCarClose);
                        HandleConfig(XMLHelper.FirstChild(sectionNode, "OnCarOpen", ref onCarOpen), "OnCarOpen", onCarOpen);

                        ActionCollapseMirrors actionML = new ActionCollapseMirrors(addJobToList, Config.CarModel, onCarOpen, onCarClose);

                        BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", actionML, "CarIsUnlocked");

                        actionList.Add(actionML);
                    }
                }
                // --- ActionLockUnlockCarAtSpeed
                sectionNode = null;
                // Both speed thresholds start at 30 and keep that value unless ThresoldClose or
                // ThresoldOpen is read; the element names are spelled as written here.
                if (HandleConfig(XMLHelper.FirstChild(defaultActions, "LockUnlockCarAtSpeed", ref sectionNode), "LockUnlockCarAtSpeed", sectionNode))
                {
                    int thresoldClose = 30;
                    int thresoldOpen = 30;
                    bool active = false;

                    HandleConfig(XMLHelper.FirstChild(sectionNode, "active", ref active), "active", active);
                    // --- only build action when active
                    if(active)
                    {
                        HandleConfig(XMLHelper.Read(sectionNode, "ThresoldClose", ref thresoldClose), "ThresoldClose", thresoldClose);
                        HandleConfig(XMLHelper.Read(sectionNode, "ThresoldOpen", ref thresoldOpen), "ThresoldOpen", thresoldOpen);

                        // --- build the action
                        ActionLockUnlockCarAtSpeed actionLock = new ActionLockUnlockCarAtSpeed(addJobToList, Config.CarModel, thresoldClose, thresoldOpen);

                        // Speed is bound one-way and CarIsUnlocked with Bind, while IgnitionState
                        // is added below only on request.
                        BindingHelper.BindOneWay(Config.Instance, "Speed", actionLock, "Speed");
                        BindingHelper.Bind(Config.Instance, "CarIsUnlocked", actionLock, "CarIsUnlocked");

                        bool useIgnitionControl = false;
                        // OpenIgnitionOFF is read after the action exists because it only decides
                        // whether one more binding is added.
                        HandleConfig(XMLHelper.FirstChild(sectionNode, "OpenIgnitionOFF", ref useIgnitionControl), "OpenIgnitionOFF", useIgnitionControl);

                        // --- add ignition state if set in if
                        if (useIgnitionControl)
                        {
                            // Without this binding the action never receives IgnitionState updates
                            // from Config.
                            BindingHelper.BindOneWay(Config.Instance, "IgnitionState", actionLock, "IgnitionState");
                        }

                        actionList.Add(actionLock);
                    }
                }
                // --- ActionPreHeaterHandling
                sectionNode = null;
                // The pre-heater section has only the active flag; the action gets the car model
                // and a CarIsUnlocked binding.
                if (HandleConfig(XMLHelper.FirstChild(defaultActions, "PreHeater", ref sectionNode), "PreHeater", sectionNode))
                {
                    bool active = false;

                    HandleConfig(XMLHelper.FirstChild(sectionNode, "active", ref active), "active", active);
                    // --- only build action when active
                    if(active)
                    {
                        ActionPreHeaterHandling actionPH = new ActionPreHeaterHandling(addJobToList, Config.CarModel);

                        BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", actionPH, "CarIsUnlocked");

                        actionList.Add(actionPH);
                    }
                }
            }
            // --- Custom Actions
            XmlNode customActions = null;
            // Custom actions are read even when DefaultActions is missing, as long as the logic
            // element has children.
            HandleConfig(XMLHelper.FirstChild(cActionNode, "CustomActions", ref customActions), "CustomActions", customActions);
            if (customActions != null)
            {
                // Each child is handled on its own: if any required part fails, only that action
                // is skipped and the loop goes on.
                foreach (XmlNode customAction in customActions.ChildNodes)
                {
                    // Starting name kept when ActionName is not read.
                    string actionName = "NotDefined";
                    List<Condition> enableConditionList = new List<Condition>();
                    List<Condition> disableConditionList = new List<Condition>();
                    // Fresh lists per child, so conditions and jobs of one custom action never
                    // leak into the next.
                    List<iJob> jobList = new List<iJob>();

                    // --- temp listNode
                    XmlNode listNode = null;
                    // --- Get ActionName
                    if (HandleConfig(XMLHelper.Read(customAction, "ActionName", ref actionName), "ActionName", actionName)
                        // --- get EnableConditionList
                        && HandleConfig(XMLHelper.FirstChild(customAction, "EnableConditionList", ref listNode), "EnableConditionList", listNode)
                        // --- get EnableConditions
                        && HandleConfig(GetConditionList(listNode, ref enableConditionList), "Conditions", enableConditionList)
                        )
                    {
                        // The disable list is optional: when the HandleConfig call for the
                        // DisableConditionList lookup returns false, the || short-circuits and the
                        // action goes on with an empty disable list. When that call returns true,
                        // its conditions must also parse.
                        listNode = null;
                        // --- get DisableConditionList
                        if (!HandleConfig(XMLHelper.FirstChild(customAction, "DisableConditionList", ref listNode), "DisableConditionList", listNode)
                            // --- get DisableConditions
                            || HandleConfig(GetConditionList(listNode, ref disableConditionList), "Conditions", disableConditionList)
                            )
                        {
                            // The JobList element and the parsing of its jobs are both required,
                            // joined with && like the enable part.
                            listNode = null;
                            // --- get JobList
                            if (HandleConfig(XMLHelper.FirstChild(customAction, "JobList", ref listNode), "JobList", listNode)
                                // --- get Jobs
                                && HandleConfig(GetJobList(listNode, ref jobList), "JobList", jobList)
                               )
                            {
                                listNode = null;
                                // Parsing can succeed yet add nothing, since condition entries
                                // that fail to convert are skipped. For example, a list whose
                                // entries all fail leaves a count of 0, and that action is
                                // reported and dropped here.
                                if (enableConditionList.Count == 0 || jobList.Count == 0)
                                {
                                    HandleConfig(false, "ConditionList or JobList", "null");
                                }
                                else
                                {
                                    // --- no fails add new CustomAction
                                    actionList.Add(new CustomAction(actionName, addJobToList, jobList, enableConditionList, disableConditionList));
                                }
                            }
                        }
                    }
                }
            }

            // Null here is turned into an empty list by GetActionList.
            if (actionList.Count > 0)
            {
                return actionList;
            }
            return null;
        }

        /// <summary>
        /// Appends one job per child of the JobList node. Returns false at the first child without
        /// WorkingInfo, or at the first job that cannot be built, and jobs added before that point
        /// stay in the list. A child without Type, or whose Type holds none of the three known job
        /// kinds, adds nothing and is not an error.
        /// </summary>
        private bool GetJobList(XmlNode tJobListNode, ref List<iJob> tJobList)
        {
            string CMETH_NAME = CLASS_NAME + ".GetJobList";

            if (tJobList == null)
            {
                return false;
            }

            foreach (XmlNode jobNode in tJobListNode.ChildNodes)
            {
                XmlNode tempNode = null;
                string JobName = String.Empty;
                // --- general
                if (XMLHelper.ChildExists(jobNode, "WorkingInfo"))
                {
                    // The WorkingInfo text becomes JobName, which only the wait job uses.
                    HandleConfig(XMLHelper.Read(jobNode, "WorkingInfo", ref JobName), "WorkingInfo", tempNode);
                }
                else
                {
                    // -- we cant live without it!
                    return false;
                }

                // --- get Jobs
                if (XMLHelper.ChildExists(jobNode, "Type"))
                {
                    // --- job type
                    HandleConfig(XMLHelper.FirstChild(jobNode, "Type", ref tempNode), "Type", tempNode);
                    // --- wait
                    if (XMLHelper.ChildExists(tempNode, "JobWait"))
                    {
                        // tempNode now moves from the Type node down to its JobWait child, whose
                        // inner text is the wait time.
                        HandleConfig(XMLHelper.FirstChild(tempNode, "JobWait", ref tempNode), "JobWait", tempNode);

                        int timeToWaitTemp = -1;
                        // The text must parse as an int. For example, "500" adds a JobWait of 500,
                        // while "abc" logs a warning and fails the whole list.
                        if (HandleConfig(int.TryParse(tempNode.InnerText, out timeToWaitTemp), "timeToWait", timeToWaitTemp))
                        {
                            tJobList.Add(new JobWait(JobName, Convert.ToInt32(tempNode.InnerText)));
                        }
                        else
                        {
                            Logger.Log(new LogMessage("Cant convert '" + tempNode.InnerText + "' to Integer. --> Cancel Action", eLogLvl.eWARNING, CMETH_NAME));
                            return false;
                        }
                        // --- sendMessage
                    }
                    else if (XMLHelper.ChildExists(tempNode, "JobSendMessage"))
                    {
                        // The path goes Type, then JobSendMessage, then IBusMessage, and tempNode
                        // moves down one level at each step; a missing level fails the list.
                        iIBusMessage msg = null;
                        if (!HandleConfig(XMLHelper.FirstChild(tempNode, "JobSendMessage", ref tempNode), "JobSendMessage", tempNode))
                        {
                            // on return false!
                            return false;
                        }

                        if (!HandleConfig(XMLHelper.FirstChild(tempNode, "IBusMessage", ref tempNode), "IBusMessage", tempNode))
                        {
                            // on return false!
                            return false;
                        }

                        if (HandleConfig(GetIBusMessageFromXMLNode(tempNode, ref msg), tempNode.InnerText, tempNode))
                        {
                            // Send-message jobs get empty name strings and ePrio.eLow.
                            tJobList.Add(new JobSendMessage(msg, String.Empty, String.Empty, ePrio.eLow));
                        }
                        else
                        {
                            Logger.Log(new LogMessage("Cant convert '" + tempNode.InnerText + "' to IBusMessage. --> Cancel Action", eLogLvl.eWARNING, CMETH_NAME));
                            return false;
                        }
                        // --- ExecuteSurface
                    }
                    else if (XMLHelper.ChildExists(tempNode, "JobExecuteSurfaceControl"))
                    {
                        // --- find sourfaceControl
                        if (!HandleConfig(XMLHelper.FirstChild(tempNode,"JobExecuteSurfaceControl", ref tempNode),"JobExecuteSurfaceControl",tempNode))
                        {
                            return false;
                        }
                        if (!HandleConfig(XMLHelper.FirstChild(tempNode, "SurfaceControl", ref tempNode), "SurfaceControl", tempNode))
                        {
                            return false;
                        }
                        // SurfaceControl must have a child element, because the name of that
                        // element is parsed as the eControls value.
                        if (!HandleConfig(tempNode.HasChildNodes, "SurfaceControl", tempNode.FirstChild))
                        {
                            return false;
                        }

                        eControls controlTemp = eControls.eERROR;
                        // --- got SurfaceControl Node
                        if (HandleConfig(Enum.TryParse(tempNode.FirstChild.Name, out controlTemp), "surfaceControl", controlTemp))
                        {
                            // A name that parses to eERROR adds no job but does not fail the list.
                            if (controlTemp != eControls.eERROR)
                            {
                                tJobList.Add(new JobExecuteControl(controlTemp, String.Empty, String.Empty, ePrio.eLow));
                            }
                        }
                        else
                        {
                            Logger.Log(new LogMessage("Cant convert '" + tempNode.InnerText + "' to Integer. --> Cancel Action", eLogLvl.eWARNING, CMETH_NAME));
                            return false;
                        }
                    }

                }

            }

            return true;
        }

        /// <summary>
        /// Appends a condition for each child that holds an IBusMessage or a Property element. A
        /// child with neither fails the whole list; a child whose condition cannot be built is
        /// skipped and does not fail the list. A null node or null list returns false.
        /// </summary>
        private bool GetConditionList(XmlNode tConditionListNode, ref List<Condition> tConditionList)
        {
            if (tConditionListNode == null || tConditionList == null)
            {
                return false;
            }

            foreach (XmlNode cNode in tConditionListNode.ChildNodes)
            {
                XmlNode tNode = null;
                Condition cond = null;
                // --- IBusMessage
                if (XMLHelper.ChildExists(cNode, "IBusMessage"))
                {
                    // Only the first IBusMessage child of each condition entry is used.
                    HandleConfig(XMLHelper.FirstChild(cNode, "IBusMessage", ref tNode), "IBusMessage", tNode);
                    if (GetConditionFromXMLNode(tNode, ref cond))
                    {
                        tConditionList.Add(cond);
                    }
                }
                // --- PropertyCondition
                else if (XMLHelper.ChildExists(cNode, "Property"))
                {
                    HandleConfig(XMLHelper.FirstChild(cNode, "Property", ref tNode), "Property", tNode);
                    if (GetConditionFromPropertyName(cNode.FirstChild, ref cond))
                    {
                        tConditionList.Add(cond);
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        private bool GetConditionFromPropertyName(XmlNode tPropertyNode, ref Condition tCondition)
        {
            return false;
        }

        /// <summary>
        /// Wraps the parsed message in a Condition; a message that fails to parse gives false and
        /// leaves tCondition unchanged.
        /// </summary>
        private bool GetConditionFromXMLNode(XmlNode tIBusMessageNode, ref Condition tCondition)
        {


            iIBusMessage msg = null;
            if (!GetIBusMessageFromXMLNode(tIBusMessageNode, ref msg))
            {
                return false;
            }
            tCondition = new Condition(msg);
            return true;
        }

        /// <summary>
        /// Accepts two forms: RawData, built from src, dst, a custom name and data bytes, or
        /// ExistingIBusMessage, which names a predefined telegram. With neither form the result is
        /// false; tIBusMessage is set only on success.
        /// </summary>
        private bool GetIBusMessageFromXMLNode(XmlNode tIBusMessageNode, ref iIBusMessage tIBusMessage)
        {
            string CMETH_NAME = CLASS_NAME + ".GetIBusMessageFromXMLNode";
            // --- raw Data
            if (XMLHelper.ChildExists(tIBusMessageNode, "RawData"))
            {
                XmlNode raw = null;
                // Collects the result of every step with &=, so one failed part rejects the
                // message after all parts have been read.
                bool allComplete = true;
                HandleConfig(XMLHelper.FirstChild(tIBusMessageNode, "RawData", ref raw), "RawData", raw);

                // Zero stands for an address that was not read: the check below rejects a message
                // whose src or dst is still 0x00.
                byte src = 0;
                byte dst = 0;
                List<byte> data = null;

                // --- searching for Src
                string customName = String.Empty;

                XmlNode srcNode = null;
                // --- try to find src byte
                allComplete &= HandleConfig(XMLHelper.FirstChild(raw, "Src", ref srcNode), "Src", srcNode);
                // --- byte?
                if (allComplete && srcNode.FirstChild.Name == "BYTE")
                {
                    // --- read
                    allComplete &= HandleConfig(XMLHelper.ReadInnerXml(srcNode, "BYTE", ref src), "BYTE", src);
                }
                else
                {
                    // --- try to read from enum
                    allComplete &= HandleConfig(XMLHelper.FirstChild(raw, "Src", ref src), "Src", src);
                }

                // --- searching for Dst
                srcNode = null;
                // --- try to find dst byte
                allComplete &= HandleConfig(XMLHelper.FirstChild(raw, "Dst", ref srcNode), "Dst", srcNode);
                // --- byte?
                if (allComplete && srcNode.FirstChild.Name == "BYTE")
                {
                    // --- read
                    allComplete &= HandleConfig(XMLHelper.ReadInnerXml(srcNode, "BYTE", ref dst), "BYTE", dst);
                }
                else
                {
                    // --- try to read from enum
                    allComplete &= HandleConfig(XMLHelper.FirstChild(raw, "Dst", ref dst), "Dst", dst);
                }

                // CustomName is required, since an empty name is rejected below.
                allComplete &= HandleConfig(XMLHelper.Read(raw, "CustomName", ref customName), "CustomName", customName);

                // --- searching for ByteData
                XmlNode rawBData = null;
                // A missing Data element fails the message like the other parts, and the loop
                // below is skipped.
                allComplete &= HandleConfig(XMLHelper.FirstChild(raw, "Data", ref rawBData), "Data", rawBData);

                // The data list exists even without a Data element, so the message can be built
                // with zero data bytes once all other parts are valid.
                data = new List<byte>();
                // --- get data
                if (rawBData != null)
                {
                    // Each child of Data must read as a BYTE. For example, with three children
                    // where the second is unreadable, data holds one byte, the loop stops, and the
                    // message is rejected.
                    foreach (XmlNode byteLine in rawBData)
                    {
                        byte rawB = 0;
                        if (!HandleConfig(XMLHelper.ReadInnerXml(byteLine, "BYTE", ref rawB), "BYTE", rawB))
                        {
                            allComplete = false;
                            break;
                        }
                        data.Add(rawB);
                    }
                }
                // All four checks must pass. For example, src and dst read fine but CustomName
                // empty still rejects the message.
                if (src == 0x00 || dst == 0x00 || !allComplete || customName == String.Empty)
                {
                    Logger.Log(new LogMessage("Your IBus Message is not well formed! --> Cancel Build ", eLogLvl.eERROR, CMETH_NAME));
                    return false;
                }
                // Once built, the message is passed to HandleConfig through its MessageString.
                tIBusMessage = new IBusMessage(src, dst, data, customName);
                HandleConfig(true, "Data", tIBusMessage.MessageString);
            }
            // --- existing telegram
            else if (XMLHelper.ChildExists(tIBusMessageNode, "ExistingIBusMessage"))
            {
                // Starts at eNoTelegram; the result depends only on whether GetTelegram returns a
                // message for the name that was read.
                eTelegram iBusName = eTelegram.eNoTelegram;
                HandleConfig(XMLHelper.FirstChild(tIBusMessageNode, "ExistingIBusMessage", ref iBusName), "ExistingIBusMessage", iBusName);
                tIBusMessage = IBusMessageHelper.GetTelegram(iBusName);
                return tIBusMessage != null;
            }
            else
            {
                // Reached when the IBusMessage element has neither form, which fails the condition
                // or job that contains it.
                HandleConfig(false, "RawData or ExistingIBusMessage", tIBusMessageNode);
                return false;
            }
            // Reached only after a RawData message was built; the other two branches return on
            // their own.
            return true;
        }
        #endregion ReadConfig
    }
}
