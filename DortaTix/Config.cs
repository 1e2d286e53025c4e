/*
 * Holds the Pi login data and the SSH and OpenBM addresses as one shared instance, built on first
 * use of the class. The private constructor reads an XML file once. Field initializers run before
 * the constructor body, so the built-in defaults are already set when ReadConfig overwrites some
 * of them. A missing file or missing root element logs an error and keeps every default. A missing
 * section or child keeps only that value. Callers read the result through the static properties,
 * which all go through Instance.
 */
namespace DortaTix
{
    using System;
    using System.Reflection;
    using System.Xml;

    using DradeRix;
    using DradeRix.Enum;
    using CommonStrings = DradeRix.CommonStrings;

    internal class Config : ConfigBase
    {
        #region Constructors

        private Config()
        {
            this.ReadConfig();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Created during static initialization, so the file is read at most once per process.
        /// Version is declared after this field, so it is still null while ReadConfig runs.
        /// </summary>
        public static readonly Config Instance = new Config();

        public static readonly string Version = "V" + Assembly.GetExecutingAssembly().GetName().Version;

        private string mPiUser = "osmc";

        private string mPiUserPassword = "password";

        private string mPiRootUser = "root";

        private string mPiRootUserPassword = "password";

        private string mSSHAddress = "127.0.0.1";

        private string mOpenBMAddress = "127.0.0.1";

        public static string PiUser
        {
            get
            {
                return Instance.mPiUser;
            }
        }

        public static string PiUserPassword
        {
            get
            {
                return Instance.mPiUserPassword;
            }
        }

        public static string PiRootUser
        {
            get
            {
                return Instance.mPiRootUser;
            }
        }

        public static string PiRootUserPassword
        {
            get
            {
                return Instance.mPiRootUserPassword;
            }
        }

        public static string SSHAddress
        {
            get
            {
                return Instance.mSSHAddress;
            }
        }

        public static string OpenBMAddress
        {
            get
            {
                return Instance.mOpenBMAddress;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fills the fields section by section. Each section is optional, and its values are
        /// applied only when its node was found.
        /// </summary>
        private void ReadConfig()
        {
            string senderInfo = this.GetType() + "." + MethodBase.GetCurrentMethod().Name;
            Logger.Log(new LogMessage("Start loading Config", eLogLvl.eDEBUG, senderInfo));

            var configXML = new XmlDocument();

            try
            {
                // Any load failure (file absent, unreadable or not valid XML) lands in the catch
                // below and ends the method with the defaults.
                configXML.Load(CommonStrings.Texts.ConfigFilePath);
            }
            catch (Exception)
            {
                Logger.Log(
                    new LogMessage("cant find config file @ " + CommonStrings.Texts.ConfigFilePath, eLogLvl.eERROR, senderInfo));
                return;
            }

            // Searches the whole document for the tag and takes the first match, so the element
            // need not be the document root. Item(0) gives null when there is no match.
            XmlNode xmlAlibriConfigNode =
                configXML.GetElementsByTagName("garravan.interface.Repository.RaspBerryController").Item(0);

            if (xmlAlibriConfigNode == null)
            {
                Logger.Log(new LogMessage(
                    "cant find garravan.interface.Repository.RaspBerryController @ " + CommonStrings.Texts.ConfigFilePath
                    + " --> Continue with defauls values", eLogLvl.eERROR, senderInfo));
                return;
            }

            // A single slot is shared by all four sections: FirstChild fills it through ref, and
            // the null check after each call decides whether that section's values are read.
            XmlNode xmlNode = null;

            this.HandleConfig(XMLHelper.FirstChild(xmlAlibriConfigNode, "PiUser", ref xmlNode), "PiUser", xmlNode);

            if (xmlNode != null)
            {
                // The ref argument writes straight into the field, so a missing child leaves the
                // field at its default.
                this.HandleConfig(
                    XMLHelper.Read(xmlNode, "user", ref this.mPiUser),
                    "user", this.mPiUser);

                this.HandleConfig(
                    XMLHelper.Read(xmlNode, "password", ref this.mPiUserPassword),
                    "password", this.mPiUserPassword);
                // Reset before the next FirstChild call, so the next null check reflects that
                // section only and not the node left over from this one.
                xmlNode = null;
            }

            this.HandleConfig(XMLHelper.FirstChild(xmlAlibriConfigNode, "PiRoot", ref xmlNode), "PiRoot", xmlNode);

            if (xmlNode != null)
            {
                this.HandleConfig(
                    XMLHelper.Read(xmlNode, "user", ref this.mPiRootUser),
                    "user", this.mPiRootUser);

                this.HandleConfig(
                    XMLHelper.Read(xmlNode, "password", ref this.mPiRootUserPassword),
                    "password", this.mPiRootUserPassword);
                xmlNode = null;
            }

            // SSHAddress and OpenBMAddress each read one "IP" child; other children of those
            // sections are ignored.
            this.HandleConfig(
                XMLHelper.FirstChild(xmlAlibriConfigNode, "SSHAddress", ref xmlNode),
                "SSHAddress", xmlNode);

            if (xmlNode != null)
            {
                this.HandleConfig(
                    XMLHelper.Read(xmlNode, "IP", ref this.mSSHAddress),
                    "IP", this.mSSHAddress);

                xmlNode = null;
            }

            this.HandleConfig(
                XMLHelper.FirstChild(xmlAlibriConfigNode, "OpenBMAddress", ref xmlNode),
                "OpenBMAddress", xmlNode);

            if (xmlNode != null)
            {
                this.HandleConfig(
                    XMLHelper.Read(xmlNode, "IP", ref this.mOpenBMAddress),
                    "IP", this.mOpenBMAddress);

                xmlNode = null;
            }
        }

        #endregion
    }
}
