/*
 * Routes JSON-RPC requests to registered actions. Constructing it creates and starts a JSONServer.
 * Each request the server raises is passed to every registered JSONAction whose ClassName equals
 * the request's ClassName, in the order the actions were added.
 */
using System;
using System.Collections.Generic;
using DradeRix;
using DradeRix.Events;
using DradeRix.JSON;
using DradeRix.Job;

namespace BravaTia.JSON_RPC
{
    public class JSONHandler
    {
        #region Fields
        private JSONServer _jsonServer;
        public string CLASS_NAME;
        private List<JSONAction> _jsonActionList = new List<JSONAction>();
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the JSONHandler class.
        /// </summary>
        public JSONHandler()
        {
            CLASS_NAME = typeof(JSONHandler).ToString();
            _jsonServer = new JSONServer();
            // The handler is attached before Start, so the first request the server accepts
            // already has a subscriber.
            _jsonServer.OnNewJSONRequest += _jsonServer_OnNewJSONRequest;
            _jsonServer.Start();
            Logger.Log(new LogMessage(CLASS_NAME + " Instance", DradeRix.Enum.eLogLvl.eDEBUG, CLASS_NAME + ".ctor"));
        }
        #endregion

        #region Functions
        public void AddJSONAction(JSONAction jsonAction)
        {
            _jsonActionList.Add(jsonAction);
        }
        #endregion

        #region EventHandler
        void _jsonServer_OnNewJSONRequest(object tSender, JSONEventArgs tArgs)
        {
            JSONRequest tJsonRequest = tArgs.JsonRequest;
            // If no action matches, no action sees the request; an action added twice is checked
            // twice.
            foreach (JSONAction tJSONAction in _jsonActionList.FindAll(x => x.ClassName == tArgs.JsonRequest.ClassName))
            {
                tJSONAction.CheckRequest(tJsonRequest);
            }
        }
        #endregion
    }
}
