#nullable enable
using Autofac;
using Oblatix.ManicTime.Server.Jobs;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Licensing;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security.AD;
using Oblatix.ManicTime.Shared.Multitenancy;
using Microsoft.Data.SqlClient;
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
    private readonly LicenseResolver _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
    public bool CanEditUsers => true;
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        await _userDatabase.SetDeletedAsync(userId, true, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // Deleted-user cleanup runs in its own lifetime scope, so the database is resolved from
        // that scope rather than using the injected instance.
        await using var lifetimeScopeHolder = await _userContextScopeFactory.CreateForNewContextWithCurrentUserAsync(CreateManuallyControlledLifetimeScope());
        var userDatabase = lifetimeScopeHolder.LifetimeScope.Resolve<IUserDatabase>();
        // Only multitenant setups track when the tenant was last checked; null means the check has
        // nothing to track.
        var lastTenantCheck = _multitenancySettings.IsMultitenancyEnabled ? DateTime.Now : (DateTime?)null;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Checked each batch so a long cleanup stops once its tenant stops being valid.
            await CheckTenantIsValidAsync(ref lastTenantCheck, cancellationToken);

            // Processes deleted users in batches of 100 and loops until the database returns null,
            // which ends the cleanup.
            var userDetails = await userDatabase.GetDeletedUsersAsync(100, cancellationToken);
            if (userDetails == null)
                return;

            await RemoveAllUserReferencesAsync(userDetails);

            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        var foundUsers = new List<ServerUser>();
        foreach (var user in users.ThrowIfCancellationRequested(cancellationToken))
        {
            ADUser adUser;
            if (user.AuthenticationType == ServerUserAuthenticationType.ActiveDirectory)
            {
                try
                {
                    adUser = await _windowsUserFinder.GetActiveDirectoryUserAsync(user.UserName, cancellationToken);
                }
                catch (NotFoundInActiveDirectoryException)
                {
                    // Users not found in the directory are skipped and keep their current names.
                    continue;
                }
            }
            else
            {
                try
                {
                    adUser = await _windowsUserFinder.GetLocalWindowsUserAsync(user.UserName, cancellationToken);
                }
                catch (NotFoundInActiveDirectoryException)
                {
                    continue;
                }
            }

            // Only users whose first name, last name or email differ from the directory are
            // queued, so unchanged rows are not written.
            if (adUser.FirstName != user.FirstName || adUser.LastName != user.LastName || adUser.Email != user.Email)
                foundUsers.Add(user with { FirstName = adUser.FirstName, LastName = adUser.LastName, Email = adUser.Email });
        }

        // All changed users are written in one call after the loop.
        await _userDatabase.UpdateAsync(foundUsers, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetUsersAsync(cancellationToken);

        IReadOnlyList<ServerUser>? duplicateWindowsEmails;
        // Repeats until no two directory users share an email compared case-insensitively, since
        // each rename reloads the list and the duplicate list taken before it is stale.
        while ((duplicateWindowsEmails = users.Where(u => u.AuthenticationType == ServerUserAuthenticationType.ActiveDirectory).GetDuplicates(u => u.Email.ToUpperInvariant())).Any())
        {
            for (int i = 0; i < duplicateWindowsEmails.Count; i++)
            {
                var duplicateWindowsEmail = duplicateWindowsEmails[i];
                var duplicateCounter = 1;
                // The first user with a given email keeps its name; each later one is renamed to
                // the name the directory returns for that email.
                foreach (var user in users.Where(u => u.Email.ToUpperInvariant() == duplicateWindowsEmail.Email.ToUpperInvariant()))
                {
                    if (duplicateCounter > 1)
                    {
                        var correctUsername = await _windowsUserFinder.GetWindowsUsernameAsync(duplicateWindowsEmail.Email, cancellationToken);
                        user.UserName = correctUsername;
                        await _userDatabase.UpdateAsync(user, cancellationToken);
                        // Reloads after every rename so the next duplicate check sees the new
                        // name.
                        users = await _userDatabase.GetUsersAsync(cancellationToken);
                    }

                    duplicateCounter++;
                }
            }
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var serverUsers = new List<ServerUser>();
        foreach (var userSource in userSources.ThrowIfCancellationRequested(cancellationToken))
        {
            var user = await GetOrCreateUserAsync(userSource, cancellationToken);
            var serverUser = user.User;
            serverUsers.Add(serverUser);
        }

        return serverUsers.ToArray();
    }

    /// <summary>
    /// Double-checked creation: the first lookup runs without the lock so existing users never
    /// wait, and only a miss takes the lock keyed by user name.
    /// </summary>
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var manicTimeUser = await GetAsync(userSource, cancellationToken);
        if (manicTimeUser == null)
        {
            await using var _ = await _getOrCreateUserLock.LockAsync(userSource.UserName);
            // Looks again under the lock because another caller holding it may have created the
            // same user meanwhile; without this a second account would be created.
            manicTimeUser = await GetAsync(userSource, cancellationToken);
            if (manicTimeUser == null)
            {
                manicTimeUser = await CreateUserAsync(userSource, cancellationToken);
                return new GetOrCreateUserResult(manicTimeUser, userCreated: true);
            }
        }

        return new GetOrCreateUserResult(manicTimeUser, userCreated: false);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var manicTimeUser = await _userDatabase.GetAsync(userSource.UserName, cancellationToken);
        // A soft-deleted user counts as absent, so GetOrCreateUserAsync will create a new account
        // for that name.
        if (manicTimeUser == null || manicTimeUser.IsDeleted)
            return null;

        // Fills the abbreviation only when the stored one is blank; an existing abbreviation is
        // never overwritten by the source.
        if (string.IsNullOrWhiteSpace(manicTimeUser.Abbreviation) && !string.IsNullOrWhiteSpace(userSource.Abbreviation))
        {
            _logger.LogInformation("Updating user abbreviation for {UserName}. Old: {OldAbbreviation}, New: {NewAbbreviation}", manicTimeUser.UserName, manicTimeUser.Abbreviation,
                userSource.Abbreviation);
            manicTimeUser = manicTimeUser with
            {
                Abbreviation = userSource.Abbreviation
            };
            await UpdateNameAsync(manicTimeUser, cancellationToken);
            await _userDatabase.UpdateAbbreviationAsync(manicTimeUser, cancellationToken);
        }

        return manicTimeUser;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Creating new user {Username}", manicTimeUser.UserName);

        var serverUser = await _userDatabase.CreateUserAsync(manicTimeUser, cancellationToken);

        // Everything after the row is inserted runs under this try, so any failure in groups,
        // timeline, teams or leave removes the half-built user with a hard delete and rethrows.
        try
        {
            // Assignment updates stay paused while groups and teams change, then run once below;
            // the returned handle resumes them when disposed at the end of the try.
            using var _ = await _assignmentUpdaterFactory.TemporarilyPauseAsync();
            var securityGroups = await GetSecurityGroupsAsync(serverUser, cancellationToken);
            await _userDatabase.UpdateSecurityGroupsAsync(serverUser, securityGroups, cancellationToken);
            // Reloads the user after writing security groups so the timeline is created from the
            // stored state, not the object returned at insert.
            serverUser = await _userDatabase.GetAsync(serverUser.UserId, cancellationToken);
            await _timelineService.GetOrCreateTimelineAsync(serverUser, serverUser, cancellationToken);
            var teams = await _teamDatabase.GetAsync(serverUser.UserId, cancellationToken);
            // Reloaded again because creating the timeline may have changed the stored user before
            // the primary team is set.
            serverUser = await _userDatabase.GetAsync(serverUser.UserId, cancellationToken);
            // With no teams the user keeps no primary team; otherwise the first team returned
            // becomes primary and the cached teams are recalculated.
            if (teams.Any())
            {
                await _userDatabase.UpdatePrimaryTeamAsync(serverUser, teams.First(), cancellationToken);

                await _userDatabase.RecalculateCachedTeamsAsync(serverUser, cancellationToken);
            }

            await _assignmentUpdaterFactory.UpdateAssignmentsAsync();

            var refreshedUser = await _userDatabase.GetAsync(serverUser.UserId, cancellationToken);
            var createdTimeline = await _timelineService.GetAsync(serverUser, cancellationToken);

            // A user without a timeline would have no creation date for leave calculation, so this
            // throws and the catch below deletes the new user.
            if (createdTimeline == null)
                throw new InvalidOperationException("Failed to create a timeline for the new user");

            // Leave is calculated for the single new user from the date the timeline was created.
            IReadOnlyCollection<(ServerUser User, DateTime Date)> usersToUpdate = [(refreshedUser, createdTimeline.TimelineCreationDate)];
            await _annualLeaveDatabase.CalculateLeaveForUserAndDatesAndMarkAsCalculatedAsync(usersToUpdate, usersToUpdate.Select(x => x.Date).Distinct(), cancellationToken);

            return refreshedUser;
        }
        catch
        {
            await _userDatabase.DeleteHardAsync(serverUser);
            throw;
        }
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // Lock and unlock both reset failed login attempts to zero and return the user read back
        // after the update.
        var existingUser = (await GetAsync(user, cancellationToken)) ?? throw new UserNotFoundException(user.UserName);
        await _userDatabase.UpdateAsync(existingUser with { IsLocked = false, UnsuccessfulLoginAttempts = 0 }, cancellationToken);
        var updated = await GetAsync(user, cancellationToken);
        if (updated == null)
            throw new UserNotFoundException(user.UserName);

        return updated;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var existingUser = (await GetAsync(user, cancellationToken)) ?? throw new UserNotFoundException(user.UserName);
        await _userDatabase.UpdateAsync(existingUser with { IsLocked = true, UnsuccessfulLoginAttempts = 0 }, cancellationToken);
        var updated = await GetAsync(user, cancellationToken);
        if (updated == null)
            throw new UserNotFoundException(user.UserName);

        return updated;
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        var user = await _userDatabase.GetAsync(userId, cancellationToken);
        ServerTeam? primaryTeam = null;

        // A null team id clears the primary team.
        if (primaryTeamId != null)
        {
            primaryTeam = await _teamDatabase.GetAsync(primaryTeamId.Value, cancellationToken);
        }

        await _userDatabase.UpdatePrimaryTeamAsync(user, primaryTeam, cancellationToken);

        return await _userDatabase.GetAsync(userId, cancellationToken);
    }
}
