/*
 * Accepts HTTP requests with HttpListener and hands each one, wrapped in a JSONRequest, to
 * OnNewJSONRequest subscribers. Start opens the listener and queues one asynchronous accept.
 * ListenerCallback completes that accept, either raises the event or writes an error reply, then
 * queues the next accept. Subscribers run synchronously on the callback thread, so the next
 * request is not accepted until they return.
 */
using System;
using System.Text;
using System.Net;
using DradeRix.JSON;
using DradeRix.Events;
using DradeRix.Job;

namespace BravaTia.JSON_RPC
{
    internal class JSONServer
    {
        #region Fields
        public string CLASS_NAME;
        public event JSONEventHandler OnNewJSONRequest;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the JSONServer class.
        /// </summary>
        public JSONServer()
        {
            CLASS_NAME = typeof(JSONServer).ToString();
            DradeRix.Logger.Log(new DradeRix.LogMessage(CLASS_NAME + " Instance", DradeRix.Enum.eLogLvl.eDEBUG, CLASS_NAME + ".ctor"));
        }
        #endregion

        #region Functions
        /// <summary>
        /// Starts the JSONServer
        /// </summary>
        public void Start()
        {
            string tPath = CLASS_NAME + ".Start";
            DradeRix.Logger.Log(new DradeRix.LogMessage("Start JSON Server", DradeRix.Enum.eLogLvl.eDEBUG, tPath));
            HttpListener tListener = new HttpListener();
            // The + host accepts any host name on port 44000; only URLs under /jsonrpc/ reach this
            // listener.
            tListener.Prefixes.Add("http://+:44000/jsonrpc/");
            tListener.Start();
            // No field holds the listener; passing it as the async state is how each callback gets
            // it back.
            tListener.BeginGetContext(ListenerCallback, tListener);
            DradeRix.Logger.Log(new DradeRix.LogMessage("JSON Server Online", DradeRix.Enum.eLogLvl.eDEBUG, tPath));
        }
        #endregion

        #region EventHandler
        private void ListenerCallback(IAsyncResult Result)
        {
            string tPath = CLASS_NAME + ".ListenerCallback";
            HttpListener tListener = (HttpListener)Result.AsyncState;
            // A request that fails here is logged, and the listener takes the next one all the same.
            try
            {
                HttpListenerContext tContext = tListener.EndGetContext(Result);
                DradeRix.Logger.Log(new DradeRix.LogMessage("got new Message: '" + tContext.Request.Url + "'", DradeRix.Enum.eLogLvl.eDEBUG, tPath));

                JSONRequest jsonRequest = new JSONRequest(tContext);
                // Only a request for which JSONRequest set a Response is raised; any other gets
                // the fixed error text below.
                if (jsonRequest != null && jsonRequest.Response != null)
                {
                    FireOnNewJSONRequest(new JSONEventArgs(jsonRequest));
                }
                else
                {
                    DradeRix.Logger.Log(new DradeRix.LogMessage("no Hi JsonRequest --> dump it", DradeRix.Enum.eLogLvl.eERROR, tPath));
                    System.IO.Stream tOutput = tContext.Response.OutputStream;
                    byte[] tErrorMessage = Encoding.UTF8.GetBytes("Error -> can not handle Request");
                    tOutput.Write(tErrorMessage, 0, tErrorMessage.Length);
                    // Closing the output stream sends the reply and ends this response.
                    tOutput.Close();
                }
            }
            catch (Exception ex)
            {
                DradeRix.Logger.Log(new DradeRix.LogMessage("Error handling request: " + ex.Message, DradeRix.Enum.eLogLvl.eERROR, tPath));
            }
            // Each callback serves exactly one context, so this single call is what keeps the
            // accept loop running.
            tListener.BeginGetContext(ListenerCallback, tListener);
            return;
        }
        #endregion

        #region Events
        private void FireOnNewJSONRequest(JSONEventArgs tArgs)
        {
            // With no subscriber, the request is dropped and nothing is written to its response
            // here.
            if (OnNewJSONRequest != null)
            {
                OnNewJSONRequest(this, tArgs);
            }
        }
        #endregion
    }
}
