/*
 * Holds the outcome of one request and turns it into status checks and a user-facing message.
 */
using System;
using System.Web.Script.Serialization;

namespace TaldeTec
{
    internal class ApiResult
    {
        /// <summary>
        /// A status of 0 means no response was received.
        /// </summary>
        public int Status;
        public object Body;
        public string Error;
        public long Milliseconds;

        public bool Ok { get { return Status >= 200 && Status < 300; } }
        public bool Offline { get { return Status == 0; } }
        public string Code { get { return J.S(Body, "error"); } }
        /// <summary>
        /// A 429 with a quota code is a plan limit rather than too many tries, so it gets the
        /// server's message or the generic text instead of the advice to wait.
        /// </summary>
        public bool RateLimited { get { return Status == 429 && Code != "free_limit" && Code != "limit_reached"; } }

        public string Message
        {
            get
            {
                // Precedence runs from the server's own message to the offline, rate-limit, 401,
                // 422 and 5xx texts, then to the error code.
                string msg = J.S(Body, "message");
                if (msg.Length > 0) return msg;
                if (Offline) return "We couldn't reach scanhelp.example. Check your internet connection and try again.";
                if (RateLimited) return "Too many tries in a short time. Please wait a few minutes and try again.";
                if (Status == 401) return "Your sign-in on this PC has ended. Please sign in again.";
                if (Status == 422) return "The website couldn't read the scan file. Please scan again.";
                if (Status >= 500) return "scanhelp.example had a problem. Please try again in a few minutes.";
                string code = J.S(Body, "error");
                // An error code that contains a space is treated as readable text and shown as is;
                // a bare code such as "free_limit" gives the generic text with the status number.
                return code.Contains(" ") ? code : "Something went wrong (" + Status + "). Please try again.";
            }
        }
    }
}
