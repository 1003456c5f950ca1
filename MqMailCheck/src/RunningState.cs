/*
 * Holds the Running flag shared by the service and the monitor.
 */
using MqRulesNET;

namespace MqMailCheck
{
    class RunningState : IMqServiceThread
    {
        public bool Running { get; set; }
    }
}
