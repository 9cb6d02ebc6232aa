namespace Talvetro.Operations.Repo;

/// <summary>Why a repo's remote could not be bound, or <see cref="None"/> when it could.</summary>
public enum RepoUnresolvedReason { None, NoRemote, UnknownHost, OtherForge, UnknownProvider }

/// <summary>Where a bound repo row's owner/repo pair came from.</summary>
public enum RepoBindingSource { None, Derived, Override }

/// <summary>A run's outcome.</summary>
public enum RepoRunOutcome { InFlight, Passed, Failed, Quiet }

/// <summary>A coarse classification of a repo write failure.</summary>
public enum RepoWriteFailureKind
{
    /// <summary>
    /// Values follow declaration order, so append new kinds at the end to keep existing numeric
    /// values stable.
    /// </summary>
    ScopeRefused, RepoRoleRefused, Unauthorized, Gone, ForgeError, Network,
    NotDispatchable, NeedsInputs, RefGone, Unsupported,
}
