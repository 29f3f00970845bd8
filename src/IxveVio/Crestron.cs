/*
 * Declares callback signatures that report canvas assignments, connection state and recording
 * channels as flat strings and ushort flags. It also declares the small carriers that pass one
 * HTTP-style request and its outcome between a session and a transport. A system clock supplies
 * Unix seconds and fires one-shot delayed callbacks.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Torsaren.Crestron.Core;

namespace IxveVio
{
    public delegate void TorsarenCanvasCallback(string outputId,ushort layoutId,ushort positionId,string sourceId,string sourceName,string resolution,ushort assigned,ushort decoding);
    public delegate void TorsarenConnectionCallback(ushort connection,ushort authenticated,string adapter,ushort errorCode,string errorMessage);
    public delegate void TorsarenCubeChannelHandler(ushort channel,ushort present,ushort recording,string name,string source,string address,string duration);
}

namespace Torsaren.Crestron.Core
{
    public sealed class ApiRequest
    {
        public ApiRequest()
        {
            // Header lookups ignore case, so "content-type" and "Content-Type" address the same
            // entry.
            Headers=new System.Collections.Generic.Dictionary<string,string>(System.StringComparer.OrdinalIgnoreCase);
            Method="GET";
            ContentType="application/json";
        }
        public string Method{get;set;}
        public string Path{get;set;}
        public string Body{get;set;}
        public string ContentType{get;set;}
        public System.Collections.Generic.IDictionary<string,string> Headers{get;private set;}
    }

    public sealed class TransportResponse
    {
        public int StatusCode{get;set;}
        public string Body{get;set;}
        public string ErrorMessage{get;set;}
        public bool TimedOut{get;set;}
        public bool TlsFailure{get;set;}
        /// <summary>
        /// A response counts as a success only when no error text is set and the status is 2xx. A
        /// 204 with no message passes, but a 200 carrying any error message does not.
        /// </summary>
        public bool Success{get{return string.IsNullOrEmpty(ErrorMessage)&&StatusCode>=200&&StatusCode<300;}}
    }

    public sealed class SystemClock:IClock
    {
        /// <summary>
        /// Whole seconds since 1970-01-01 UTC; the cast truncates the fractional part toward zero.
        /// </summary>
        public long UnixSeconds{get{return (long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;}}
        public void Schedule(int milliseconds,Action callback)
        {
            System.Threading.Timer timer=null;
            // The period is Infinite, so the timer fires once. The callback can dispose its own
            // timer because the captured local is assigned before the timer can first fire.
            // Disposal happens before the callback runs, so an exception thrown by the callback
            // does not skip it.
            timer=new System.Threading.Timer(a=>{timer.Dispose();callback();},null,milliseconds,System.Threading.Timeout.Infinite);
        }
    }
}
