/*
 * Declares registry read, write and delete operations, each taking one request model; single-value
 * reads return RegistryResponseData, writes and deletes return RegistryResponseBase, and
 * multi-value reads return RegistryResponseList.
 */
using SOLRAZO.Platform.RegistryHelper.Models;

namespace SOLRAZO.Platform.RegistryHelper.Interfaces
{
    public interface IRegistryoperations
    {
        RegistryResponseData ReadOrResetRegistry(GetRegistryRequest data);
        RegistryResponseData GetRegistryData(RegistryRequest data);
        RegistryResponseData ReadBaseRegistry(ReadBaseRegistry data);
        RegistryResponseData ReadBaseRegistryWOW6432(ReadBaseRegistry data);
        RegistryResponseBase SaveRegistryData(SaveRegistryRequest data);
        RegistryResponseBase SaveBaseRegistryDWord(SaveBaseRegistryDWord data);
        RegistryResponseBase SaveBaseRegistry(SaveBaseRegistry data);
        RegistryResponseData ReadOrResetBaseRegistry(GetBaseRegistryRequest data);
        RegistryResponseBase SaveRegistryDataMultiString(SaveRegistryMultiStringRequest data);
        RegistryResponseBase DeleteRegistryValue(RegistryRequest data);
        /// <summary>
        /// Takes the same ReadBaseRegistry request model as the base reads and the list read, so
        /// one request shape serves reading, listing and deleting.
        /// </summary>
        RegistryResponseBase DeleteBaseRegistry(ReadBaseRegistry data);
        RegistryResponseList GetRegistryDataMultiString(GetRegistryMultiStringRequest data);
        RegistryResponseList GetBaseRegistryValuesList(ReadBaseRegistry data);
    }
}
