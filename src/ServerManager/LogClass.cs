/*
 * Plain data holder for one log record, with public fields and no behaviour.
 */
using System;

namespace ServerManager
{
    public class LogClass
    {
        public DateTime EventDate;
        public string Severity;
        public string UserName;
        public string Thread;
        public string Message;
    }
}
