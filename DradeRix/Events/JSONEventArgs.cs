/*
 * Carries a parsed JSON request to event handlers. Only this class can set it.
 */
using DradeRix.JSON;
using System;

namespace DradeRix.Events
{
    public class JSONEventArgs : EventArgs
    {
        public JSONEventArgs(JSONRequest jsonRequest)
        {
            JsonRequest = jsonRequest;
        }

        public JSONRequest JsonRequest { get; private set; }
    }
}
