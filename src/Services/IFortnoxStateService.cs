/*
 * Contract for named values stored per store, plus loading the integration settings for a store.
 */
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    public interface IFortnoxStateService
    {
        Task<FortnoxIntegrationSettings> LoadSettingsAsync(int storeId);

        /// <summary>
        /// With loadSharedValueIfNotFound set, a name missing for the store can fall back to the
        /// shared value; otherwise defaultValue is returned.
        /// </summary>
        Task<T> GetValueAsync<T>(string name, int storeId, T defaultValue = default, bool loadSharedValueIfNotFound = false);

        Task<bool> ValueExistsAsync(string name, int storeId);

        Task SetValueAsync<T>(string name, T value, int storeId);

        Task DeleteValuesAsync(int storeId, params string[] names);
    }
}
