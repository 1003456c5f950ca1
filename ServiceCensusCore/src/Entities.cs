using Newtonsoft.Json;

namespace ServiceCensusCore.RequestResponseEntities
{
    /// <summary>
    /// The answer of an action. Actions that return it bare are written out by MVC with ToString(), so
    /// that gives its JSON.
    /// </summary>
    public class StandardResponse
    {
        public bool Result { get; set; }
        public string Redirect { get; set; }
        public string Message { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }
}

namespace ServiceCensusCore.RequestEntities
{
    /// <summary>A file to copy: Source on this server, Target in the system (integration) TargetSystem.</summary>
    public class FileOperation
    {
        public int TargetSystem { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
    }
}
