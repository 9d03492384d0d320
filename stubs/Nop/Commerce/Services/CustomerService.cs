// Stand-in for nopCommerce (Nop.Services.Customers): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
}

public class CustomerService : ICustomerService
{
    private readonly IRepository<Customer> _customerRepository;

    public CustomerService(IRepository<Customer> customerRepository) => _customerRepository = customerRepository;

    public virtual Task<Customer> GetCustomerByIdAsync(int customerId) =>
        _customerRepository.GetByIdAsync(customerId);
}
