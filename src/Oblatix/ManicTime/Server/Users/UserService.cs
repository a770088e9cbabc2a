/*
 * Holds the dependencies and shared state of UserService, an IUserService built through a primary
 * constructor. Each injected service is copied into a readonly field, so it is fixed for the
 * lifetime of the instance. The one exception is LicenseResolver, which is pulled from the service
 * provider while the object is being constructed. Every member of the class also shares one keyed
 * async lock.
 */
#nullable enable
using Autofac;
using Oblatix.ManicTime.Server.Jobs;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared.Multitenancy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    TeamDatabase teamDatabase,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    IWindowsUserFinder windowsUserFinder,
    ITimelineService timelineService,
    PasswordHasher passwordHasher,
    ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
    GlobalAppSettings globalAppSettings,
    ILogger<UserService> logger,
    TokenGenerator tokenGenerator,
    IUserContextScopeFactory userContextScopeFactory,
    IMultitenancySettings multitenancySettings,
    NotificationService notificationService,
    IServiceProvider serviceProvider,
    TagCombinationListDatabase tagCombinationListDatabase,
    AnnualLeaveDatabase annualLeaveDatabase,
    AssignmentUpdaterFactory assignmentUpdaterFactory
    ) : IUserService
{
    /// <summary>
    /// These fields are assigned once from the constructor parameters and are never reassigned,
    /// because readonly only allows assignment during construction.
    /// </summary>
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase = serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase = teamDatabase;
    private readonly LeaveService _leaveService = leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
    private readonly ITimelineService _timelineService = timelineService;
    private readonly PasswordHasher _passwordHasher = passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly ILogger<UserService> _logger = logger;
    private readonly TokenGenerator _tokenGenerator = tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly NotificationService _notificationService = notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase = tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase = annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory = assignmentUpdaterFactory;
    /// <summary>
    /// The service provider is used only here and is not kept in a field. GetRequiredService throws
    /// when LicenseResolver is not registered, so in that case building a UserService fails instead
    /// of producing an instance without a license reader.
    /// </summary>
    private readonly LicenseResolver _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
    /// <summary>
    /// This is a constant rather than a check of settings or roles, so callers asking whether users
    /// can be edited always get true from this class.
    /// </summary>
    public bool CanEditUsers => true;
    /// <summary>
    /// The keyed lock is an instance field, so it only coordinates callers that share the same
    /// UserService object. Separate instances each hold their own lock.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
}
