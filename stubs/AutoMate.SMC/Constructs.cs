// Stand-in for part of the AutoMate client library: the constructs that AMExecute reads.
namespace AutoMate.Constructs.v11
{
    public enum ConstructType
    {
        Task,
        WorkFlow
    }

    public class AgentConstruct
    {
        public string ID { get; set; }
        public string Name { get; set; }
    }

    public class AgentGroupConstruct
    {
        public string ID { get; set; }
        public string Name { get; set; }
    }
}
