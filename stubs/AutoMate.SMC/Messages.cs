// Stand-in for part of the AutoMate client library: the messages exchanged with the server.
using AutoMate.Constructs.v11;

namespace AutoMate.Messages.WCF
{
    public enum AuthenticationState
    {
        NotAuthenticated,
        Authenticated
    }

    public enum AuthenticationResult
    {
        NotSet,
        Authenticated,
        AuthenticationFailed,
        LicenseExceeded,
        ClientVersionIncorrect,
        UnableToRemoveCurrentSession,
        License_NotSet_CreateUser,
        License_NotSet_EditUser,
        License_NotSet_DeleteUser,
        UserNoLicenseFound,
        NoAccess,
        Disabled
    }

    public enum ServerInfoTypes
    {
        Task,
        WorkFlow
    }

    public enum WorkFlowItemExecutionStatus
    {
        Executing
    }

    public class RunningWorkflowItemInstanceInfo
    {
        public WorkFlowItemExecutionStatus Status { get; set; }
        public ConstructType ConstructType { get; set; }
        public string WorkflowItemID { get; set; }
        public string WorkflowID { get; set; }
        public string WorkflowItemInstanceID { get; set; }
        public string WorkflowInstanceID { get; set; }
    }
}
