/*
 * WCF service contract for system states that mirrors the settings contract. States are listed,
 * fetched by id or by name, saved and deleted by id. A separate call returns the names the system
 * itself defines.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.States
{
    /// <summary>
    /// System states, read and written by id or by name.
    /// </summary>
    [ServiceContract]
    public interface ISystemStateContract
    {
        [OperationContract]
        SystemState[] GetSystemStates();

        [OperationContract]
        string[] GetSystemDefinedSystemStateNames();

        [OperationContract]
        SystemState GetSystemStateById(int id);

        [OperationContract]
        SystemState GetSystemStateByName(string name);

        [OperationContract]
        int SaveSystemState(SystemState s);

        [OperationContract]
        bool DeleteSystemStateById(int id);
    }
}
