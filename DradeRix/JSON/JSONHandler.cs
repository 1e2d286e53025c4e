/*
 * Turns an HTTP request into calls on a registered function and writes a JSON-RPC style answer
 * back. JSONRequest reads the body, or the URL when the body is empty, and JSONHelper's regexes
 * pull out a class name, method name, parameter list and id. Each JSONAction holds one class name
 * and one function. CheckRequest queues matching requests and starts a BackgroundWorker, which
 * calls the function once per parameter, stores each result and then calls Answer to write and
 * close the response. The queue is shared by caller and worker and is locked for each enqueue,
 * dequeue and restart check.
 */
using DradeRix.Enum;
using DradeRix.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DradeRix.JSON
{
    public class JSONAction
    {
        /// <summary>
        /// Called as (method name, one parameter) and returns that call's result string, which ends
        /// up in the answer.
        /// </summary>
        private readonly Func<string, string, string> _funcToDo;
        private readonly string _className;
        public string ClassName { get { return _className; } }
        /// <summary>
        /// Includes the handled class name, so log lines from several JSONAction instances can be
        /// told apart.
        /// </summary>
        private readonly string CLASS_NAME;
        private Queue<JSONRequest> _jsonRequestQueue = new Queue<JSONRequest>();
        private System.ComponentModel.BackgroundWorker _worker = new System.ComponentModel.BackgroundWorker();
        public JSONAction(Func<string, string, string> funcToDo, string className)
        {
            if (funcToDo == null)
            {
                throw new ArgumentNullException("funcToDo");
            }
            _funcToDo = funcToDo;
            if (className == string.Empty)
            {
                throw new ArgumentNullException("methodeName");
            }
            _className = className;
            CLASS_NAME = $"{typeof(JSONAction)}.{className}";
            string methodeName = $"{CLASS_NAME}.ctor";
            // Progress reports are needed because the worker sends its log messages through
            // ReportProgress. Both completion handlers are attached in this order, so the
            // completed result is logged before the restart check runs.
            _worker.WorkerReportsProgress = true;
            _worker.ProgressChanged += WorkerOnProgressChanged;
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            _worker.RunWorkerCompleted += RestartWorkerIfQueued;
            Logger.Log(new LogMessage($"Instance JSONObject: {_className}", eLogLvl.eINFO1, methodeName));
        }

        /// <summary>
        /// Logs at most one outcome, checked in the order cancelled, error, result. A normal run
        /// reports the fixed string set at the end of _worker_DoWork.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            string methodeName = $"{CLASS_NAME}.Worker_RunWorkerCompleted";
            if (e.Cancelled)
            {
                Logger.Log(new LogMessage($"canceld Worker", eLogLvl.eWARNING, methodeName));
            }
            else if (e.Error != null)
            {
                Logger.Log(new LogMessage($"{sender} ErrorMessage: {e.Error.Message} CallStack: {e.Error.StackTrace} Source: {e.Error.Source} Methode: {e.Error.TargetSite}{e.Error}", eLogLvl.eERROR, methodeName));
            }
            else if (e.Result != null)
            {
                Logger.Log(new LogMessage($"{e.Result}", eLogLvl.eINFO1, methodeName));
            }
        }


        private void _worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            string methodeName = $"{CLASS_NAME}._worker_DoWork";
            // Loops until the queue is empty, so requests enqueued while it runs are handled in
            // the same run.
            while (_jsonRequestQueue.Count > 0)
            {
                JSONRequest jsonRequest;
                lock (_jsonRequestQueue)
                    jsonRequest = _jsonRequestQueue.Dequeue();
                foreach (string param in jsonRequest.ParamsList)
                {
                    (sender as System.ComponentModel.BackgroundWorker).ReportProgress(0, new LogMessage($"do Action: '{jsonRequest.ClassName}.{jsonRequest.MethodeName}' with parameter: '{param}'", eLogLvl.eINFO1, methodeName));
                    // Results are added in parameter order, one per parameter, which is what lets
                    // Answer pair result i with ParamsList[i].
                    string result = _funcToDo(jsonRequest.MethodeName, param);

                    (sender as System.ComponentModel.BackgroundWorker).ReportProgress(0, new LogMessage($"done Action: '{jsonRequest.ClassName}.{jsonRequest.MethodeName}', got result from Action: '{(result != "" ? result : "none")}'", eLogLvl.eINFO1, methodeName));
                    (sender as System.ComponentModel.BackgroundWorker).ReportProgress(0, $"got Result: {result} for param: {param}");
                    jsonRequest.AddResult(result);

                }
                (sender as System.ComponentModel.BackgroundWorker).ReportProgress(0, jsonRequest.Answer());
            }
            e.Result = "finished JSONreguest --> ready to start over ";
        }
        /// <summary>
        /// A LogMessage is logged as it is, a string is wrapped at eINFO1, and any other state is
        /// ignored.
        /// </summary>
        private void WorkerOnProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (e.UserState is LogMessage)
            {
                Logger.Log(e.UserState as LogMessage);
                return;
            }
            if (e.UserState is string)
            {
                Logger.Log(new LogMessage($"{e.UserState}", eLogLvl.eINFO1, $"{CLASS_NAME}.WorkerOnProgressChanged"));
            }
        }
        /// <summary>
        /// The worker is started whether or not the request matched this class, which gives an
        /// empty run when nothing was queued. A request that arrives while the worker is busy is
        /// picked up by the running loop, or by RestartWorkerIfQueued once the loop has ended.
        /// </summary>
        public void CheckRequest(JSONRequest jsonRequest)
        {
            // Enqueue and the IsBusy check sit under the same lock that RestartWorkerIfQueued
            // takes, so the two cannot interleave their check and start.
            lock (_jsonRequestQueue)
            {
                if (ClassName == jsonRequest.ClassName)
                {
                    _jsonRequestQueue.Enqueue(jsonRequest);
                }
                if (!_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Covers a request enqueued after the running loop last found the queue empty. It starts a
        /// new run only if something is still waiting.
        /// </summary>
        private void RestartWorkerIfQueued(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            lock (_jsonRequestQueue)
            {
                if (_jsonRequestQueue.Count > 0 && !_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }
    }
    public static class JSONHelper
    {
        /// <summary>
        /// Finds the first method member, whose value may follow an optionally quoted key, and
        /// splits it at the first dot. For example, "method":"Car.Blink" gives Car and Blink, and
        /// A.B.C gives A and B.C. A value with no dot, or with nothing before the dot, leaves the
        /// class name empty and returns false. The pattern allows no spaces, which JSONRequest
        /// strips beforehand.
        /// </summary>
        public static bool TryClassAndMethodeName(string url, out string className, out string methodeName)
        {
            string buffer = string.Empty;
            className = buffer; methodeName = buffer;
            const string pattern = "\"?method\"?:\".+?\"";
            Console.WriteLine(url);
            Match classNAndMethodeName = Regex.Match(url, pattern);
            if (classNAndMethodeName.Success)
            {
                buffer = classNAndMethodeName.Value;
                buffer = Regex.Replace(buffer, "\"?method\"?:\"", "").Replace("\"", "");
                if (buffer.Contains('.'))
                {
                    className = buffer.Remove(buffer.IndexOf('.'));
                    methodeName = buffer.Remove(0, (buffer.IndexOf('.') + 1));
                }
            }
            return className != string.Empty;
        }
        /// <summary>
        /// Takes the text between the braces after the params key and removes quotes, colons,
        /// slashes and the word Property, so each key is joined with its value. For example,
        /// "params":{"a":"1","b":"2"} gives a1 and b2. A match always gives at least one entry, so
        /// the result is false only when no params object is found.
        /// </summary>
        public static bool TryParamsList(string url, out List<string> paramsList)
        {
            paramsList = new List<string>();
            const string pattern = "\"?params.*?:\"?{.+?}";
            Match params_listMatch = Regex.Match(url, pattern);
            if (params_listMatch.Success)
            {
                string params_listString = params_listMatch.Value;
                params_listString = Regex.Replace(params_listString, "(\"params.*?:\"?{\"?)", "").Replace("}", "");
                params_listString = Regex.Replace(params_listString, "Property", "");
                params_listString = params_listString.Replace("/", "");
                params_listString = params_listString.Replace(":", "");
                params_listString = params_listString.Replace("\"", "");
                paramsList = (params_listString.Split(',')).ToList();
            }
            return paramsList.Count > 0;

        }
        public static bool TryID(string url, out int id)
        {
            // Captures the digits of the "id" member, wherever it stands; a non-number makes the
            // result false.
            const string idPattern = "\"id\":\"?\\d+";
            id = -1;
            Match params_listMatch = Regex.Match(url, idPattern);
            // For example, "id":"42" is reduced to 42. A minus sign does not fit the pattern, so
            // negative ids are not found.
            return params_listMatch.Success && Int32.TryParse(Regex.Replace(params_listMatch.Value, "id.*?:", "").Replace("\"", "").Replace("}", ""), out id);
        }

    }
    public class JSONRequest
    {
        public string CLASS_NAME;

        public string ClassName { get; private set; }
        public string Url { get; private set; }
        public string MethodeName { get; private set; }
        public List<string> ParamsList { get; private set; }
        public int ID { get; private set; }
        /// <summary>
        /// Kept from the listener context so that Answer can write the reply later, from the
        /// worker.
        /// </summary>
        public System.Net.HttpListenerResponse Response { get; private set; }

        private List<string> _resultList = new List<string>();
        public JSONRequest(System.Net.HttpListenerContext context)
        {
            CLASS_NAME = $"{typeof(JSONRequest)}";
            string methodeName = $"{CLASS_NAME}.ctor";
            System.IO.StreamReader reader = new System.IO.StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
            string url = reader.ReadToEnd();
            reader.Dispose();
            if (url == string.Empty)
            {
                // With no body, the full request URL is searched by the same patterns instead.
                url = context.Request.Url.ToString();
            }
            Logger.Log(new LogMessage($"Info: '{url}'", eLogLvl.eINFO0, methodeName));
            // Removing every space lets the patterns, which allow no whitespace, match text such
            // as "method": "x". Spaces inside parameter values are removed as well.
            url = url.Replace(" ", string.Empty);
            string requestMethodeName = "Error", className = "Error";
            List<string> paramsList;
            int id = -1;
            // The three parses run in this order and stop at the first failure. On failure none of
            // the properties are set, so Response and ParamsList stay null, and Answer or the
            // worker would then fail on them.
            if (
                JSONHelper.TryClassAndMethodeName(url, out className, out requestMethodeName)
                && JSONHelper.TryParamsList(url, out paramsList)
                && JSONHelper.TryID(url, out id)
                )
            {
                Url = url;
                ClassName = className;
                MethodeName = requestMethodeName;
                ParamsList = paramsList;
                ID = id;
                Response = context.Response;
            }
        }
        public void AddResult(string result)
        {
            // An empty result is stored as the words no Result. Answer writes each result as an
            // escaped JSON string.
            result = (result == string.Empty ? "no Result" : result);
            _resultList.Add(result);
        }
        /// <summary>
        /// Pairs each escaped parameter with its escaped result inside one array, for example ["a1",
        /// "5", "b2", "7"]. The id is written as a string. The output stream is closed, so this can be
        /// called only once per request.
        /// </summary>
        public string Answer()
        {
            string answerString = '{' + $@"""jsonrpc"": ""2.0"", ""result"": [";
            for (int i = 0; i < _resultList.Count; i++)
            {
                if (i > 0)
                {
                    answerString += ", ";
                }
                // Reads ParamsList at each result index, so there must be no more results than
                // parameters. _worker_DoWork adds exactly one per parameter.
                answerString += $@"""{EscapeJsonString(ParamsList[i])}"", ""{EscapeJsonString(_resultList[i])}""";
            }
            answerString += $@"], ""id"": ""{ID}""" + '}';
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(answerString);
            // Set before any byte is written, because the length goes out with the response
            // headers.
            Response.ContentLength64 = buffer.Length;
            {
                System.IO.Stream output = Response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();
            }


            return answerString;
        }
        private static string EscapeJsonString(string value)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
