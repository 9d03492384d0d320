// Stand-in for nopCommerce (Nop.Services.Messages): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Messages;
using Nop.Data;

namespace Nop.Services.Messages;

/// <summary>
/// E-mail accounts
/// </summary>
public interface IEmailAccountService
{
    Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);

    Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
}

public class EmailAccountService : IEmailAccountService
{
    private readonly IRepository<EmailAccount> _emailAccountRepository;

    public EmailAccountService(IRepository<EmailAccount> emailAccountRepository)
    {
        _emailAccountRepository = emailAccountRepository;
    }

    public virtual Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) =>
        _emailAccountRepository.GetByIdAsync(emailAccountId);

    public virtual async Task<IList<EmailAccount>> GetAllEmailAccountsAsync()
    {
        return await _emailAccountRepository.GetAllAsync(query => query.OrderBy(account => account.Id));
    }
}
