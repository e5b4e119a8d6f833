/*
 * Declares the WCF contract for postponing invocation, either for a number of milliseconds or
 * until a given DateTime. It also reads whether invocation is currently postponed and resumes it.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Postpone
{
    /// <summary>
    /// Postponing and resuming the invocation of device events.
    /// </summary>
    [ServiceContract]
    public interface IPostponeContract
    {
        [OperationContract]
        bool GetInvocationPostponedFlag();

        [OperationContract]
        void PostponeInvocationForMs(double ms);

        [OperationContract]
        void PostponeInvocationTo(DateTime d);

        [OperationContract]
        void ResumeInvocation();
    }
}
