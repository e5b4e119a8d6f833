/*
 * Declares a contract for collecting received key/value pairs one at a time.
 */
using System.Collections.Generic;
namespace WelreRel.Wrappers.RFXCom.Assemblers
{
    public interface IReceivedDataAssembler<TKey, TValue>
    {
        void Add(KeyValuePair<TKey, TValue> keyValuePair);
    }
}
