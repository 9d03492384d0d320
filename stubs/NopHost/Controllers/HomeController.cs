// Stand-in for nopCommerce's admin home: the admin menu, the system warnings, the schedule tasks and the store-scope switch.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace NopHost.Controllers;

public record HomeModel(AdminMenuItem Menu, IList<SystemWarningModel> Warnings, IList<ScheduleTask> Tasks);

[Area("Admin")]
public class HomeController : Controller
{
    private readonly IEventPublisher _eventPublisher;
    private readonly INotificationService _notificationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IStoreContext _storeContext;

    public HomeController(IEventPublisher eventPublisher, INotificationService notificationService,
        IScheduleTaskService scheduleTaskService, IStoreContext storeContext)
    {
        _eventPublisher = eventPublisher;
        _notificationService = notificationService;
        _scheduleTaskService = scheduleTaskService;
        _storeContext = storeContext;
    }

    public async Task<IActionResult> Index()
    {
        AdminMenuItem Node(string systemName, string title, string url) => new() { SystemName = systemName, Title = title, Url = url, Visible = true };
        var menu = Node("Home", "Admin", "/Admin");
        menu.ChildNodes.Add(Node("Sales", "Orders", "/Admin/Order/List"));
        menu.ChildNodes.Add(Node("Local plugins", "Plugins", "/Admin/Plugin/List"));
        await _eventPublisher.PublishAsync(new AdminMenuCreatedEvent(menu));

        // The warning list starts empty here, so the page shows only the warnings that consumers
        // add, whereas nopCommerce adds its own checks to the list before it publishes the event.
        var warnings = new SystemWarningCreatedEvent();
        await _eventPublisher.PublishAsync(warnings);

        return View(new HomeModel(menu, warnings.SystemWarnings, await _scheduleTaskService.GetAllTasksAsync(true)));
    }

    [HttpPost]
    public async Task<IActionResult> RunTask(int id)
    {
        var error = await ScheduleTaskRunner.RunAsync(id);
        if (error == null)
            _notificationService.SuccessNotification("The task has run.");
        else
            _notificationService.ErrorNotification(error);

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public async Task<IActionResult> StoreScope(int storeId, string returnUrl)
    {
        await _storeContext.SetActiveStoreScopeConfigurationAsync(storeId);

        // LocalRedirect throws for a URL that is not local, whereas nopCommerce's
        // ChangeStoreScopeConfiguration falls back to the admin home instead.
        return LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/Admin" : returnUrl);
    }
}
