/*
 * Plain property classes for a nested whitelist rule set: a root appwl object carries a version
 * and two flags and holds rules, each listing process paths with a matching-criteria number and an
 * action string.
 */
namespace EvteNo.Models
{
    public class GatewayWhiteListRule
    {
        public Appwl appwl { get; set; }
    }

    public class Appwl
    {
        public int version { get; set; }
        public bool notify { get; set; }
        public bool sendLogs { get; set; }
        public Rule[] rules { get; set; }
    }

    public class Rule
    {
        public Process[] processes { get; set; }
        public int matchingCriteria { get; set; }
        public string action { get; set; }
    }

    public class Process
    {
        public string path { get; set; }
    }

}
