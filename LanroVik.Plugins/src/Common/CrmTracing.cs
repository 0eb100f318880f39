/*
 * Forwards each trace message to the wrapped tracing service, if there is one, and also adds it as
 * a line to a buffer that GetTraceBuffer returns whole.
 */
using System.Text;
using Microsoft.Xrm.Sdk;
namespace LanroVik.Plugins.Common
{
    public class CrmTracing : ITracingService
    {
        private ITracingService _tracingService = null;
        private StringBuilder _internalTrace;

        public CrmTracing(ITracingService tracingService)
        {
            _tracingService = tracingService;
            _internalTrace = new StringBuilder();
        }

        public void Trace(string format, params object[] args)
        {
            // A null service is allowed, and the buffer still records the message.
            if (_tracingService != null)
                _tracingService.Trace(format, args);
            _internalTrace.AppendFormat(format, args).AppendLine();
        }

        public string GetTraceBuffer()
        {
            return _internalTrace.ToString();
        }
    }
}
