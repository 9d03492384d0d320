// Stand-in for nopCommerce (Nop.Services.Common): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
}

public class AddressService : IAddressService
{
    private readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;

    public virtual Task<Address> GetAddressByIdAsync(int addressId) =>
        _addressRepository.GetByIdAsync(addressId);
}
