/*
 * Converts values of seven enum pairs in both directions between the AuthServer.Contracts types
 * and the AuthClient model types that share their names. Each direction is a switch expression
 * that matches members by name, so the numeric values of the two enums need not line up. Every
 * switch ends in a discard arm that turns any unmatched value into a fixed default. The aliases at
 * the top keep the identically named types apart, and the compiler picks the ToClientEnum or
 * ToProtoEnum overload from the enum type of the receiver.
 */
using AuthServer.Contracts;
using static AuthClient.Models.Common.TwoFactorAuthType;
using static AuthClient.Models.Common.TwoFactorProviderType;
using static AuthClient.Models.Common.ServiceStatus;
using static AuthClient.Models.Organization.UserAssignmentType;
using static AuthClient.Models.Registration.RegistrationSource;
using static AuthClient.Models.Registration.RegistrationStatus;
using static AuthClient.Models.Counterparty.CounterpartyType;
using TwoFactorAuthType = AuthClient.Models.Common.TwoFactorAuthType;
using TwoFactorProviderType = AuthClient.Models.Common.TwoFactorProviderType;
using ServiceStatus = AuthClient.Models.Common.ServiceStatus;
using UserAssignmentType = AuthClient.Models.Organization.UserAssignmentType;
using RegistrationSource = AuthClient.Models.Registration.RegistrationSource;
using RegistrationStatus = AuthClient.Models.Registration.RegistrationStatus;
using CounterpartyType = AuthClient.Models.Counterparty.CounterpartyType;
using ContractsTwoFactorAuthType = AuthServer.Contracts.TwoFactorAuthType;
using ContractsTwoFactorProviderType = AuthServer.Contracts.TwoFactorProviderType;
using ContractsServiceStatus = AuthServer.Contracts.ServiceStatus;
using ContractsUserAssignmentType = AuthServer.Contracts.UserAssignmentType;
using ContractsRegistrationSource = AuthServer.Contracts.RegistrationSource;
using ContractsRegistrationStatus = AuthServer.Contracts.RegistrationStatus;
using ContractsCounterpartyType = AuthServer.Contracts.CounterpartyType;

namespace AuthClient.Extensions;

/// <summary>
/// Extension методы для маппинга enum'ов между protobuf и client-моделями
/// </summary>
public static class EnumMappingExtensions
{
    // ==========================================
    // TwoFactorAuthType
    // ==========================================

    public static TwoFactorAuthType ToClientEnum(this ContractsTwoFactorAuthType protoEnum)
    {
        // Matching by name rather than casting the number keeps the mapping correct if either enum
        // is reordered or renumbered. A value with no arm, such as (ContractsTwoFactorAuthType)99,
        // takes the discard arm and becomes Disabled.
        return protoEnum switch
        {
            ContractsTwoFactorAuthType.Disabled => TwoFactorAuthType.Disabled,
            ContractsTwoFactorAuthType.Always => TwoFactorAuthType.Always,
            ContractsTwoFactorAuthType.OneTime => TwoFactorAuthType.OneTime,
            ContractsTwoFactorAuthType.Periodic => TwoFactorAuthType.Periodic,
            _ => TwoFactorAuthType.Disabled
        };
    }

    /// <summary>
    /// Reverse of the method above with the same four names, so converting any named value to the
    /// client enum and back returns the value it started from.
    /// </summary>
    public static ContractsTwoFactorAuthType ToProtoEnum(this TwoFactorAuthType clientEnum)
    {
        // A member added to the client enum without an arm here is sent as Disabled instead of
        // raising an error. Each new member therefore needs an arm in both directions.
        return clientEnum switch
        {
            TwoFactorAuthType.Disabled => ContractsTwoFactorAuthType.Disabled,
            TwoFactorAuthType.Always => ContractsTwoFactorAuthType.Always,
            TwoFactorAuthType.OneTime => ContractsTwoFactorAuthType.OneTime,
            TwoFactorAuthType.Periodic => ContractsTwoFactorAuthType.Periodic,
            _ => ContractsTwoFactorAuthType.Disabled
        };
    }

    // ==========================================
    // TwoFactorProviderType
    // ==========================================

    public static TwoFactorProviderType ToClientEnum(this ContractsTwoFactorProviderType protoEnum)
    {
        // Five names map one to one. Any other value, including a number with no named member,
        // comes back as None.
        return protoEnum switch
        {
            ContractsTwoFactorProviderType.None => TwoFactorProviderType.None,
            ContractsTwoFactorProviderType.Telegram => TwoFactorProviderType.Telegram,
            ContractsTwoFactorProviderType.Authy => TwoFactorProviderType.Authy,
            ContractsTwoFactorProviderType.Email => TwoFactorProviderType.Email,
            ContractsTwoFactorProviderType.Sms => TwoFactorProviderType.Sms,
            _ => TwoFactorProviderType.None
        };
    }

    public static ContractsTwoFactorProviderType ToProtoEnum(this TwoFactorProviderType clientEnum)
    {
        // An unmatched client value is sent as None, the same default as in the opposite
        // direction.
        return clientEnum switch
        {
            TwoFactorProviderType.None => ContractsTwoFactorProviderType.None,
            TwoFactorProviderType.Telegram => ContractsTwoFactorProviderType.Telegram,
            TwoFactorProviderType.Authy => ContractsTwoFactorProviderType.Authy,
            TwoFactorProviderType.Email => ContractsTwoFactorProviderType.Email,
            TwoFactorProviderType.Sms => ContractsTwoFactorProviderType.Sms,
            _ => ContractsTwoFactorProviderType.None
        };
    }

    // ==========================================
    // ServiceStatus
    // ==========================================

    public static ServiceStatus ToClientEnum(this ContractsServiceStatus protoEnum)
    {
        // Unspecified has no arm of its own. It reaches the discard arm and still comes out as
        // ServiceStatus.Unspecified, as does any value that has no name here.
        return protoEnum switch
        {
            ContractsServiceStatus.Active => ServiceStatus.Active,
            ContractsServiceStatus.Inactive => ServiceStatus.Inactive,
            ContractsServiceStatus.Maintenance => ServiceStatus.Maintenance,
            ContractsServiceStatus.Error => ServiceStatus.Error,
            _ => ServiceStatus.Unspecified
        };
    }

    public static ContractsServiceStatus ToProtoEnum(this ServiceStatus clientEnum)
    {
        // Uses the same arms as the method above, so client Unspecified and any unlisted value
        // both become ContractsServiceStatus.Unspecified.
        return clientEnum switch
        {
            ServiceStatus.Active => ContractsServiceStatus.Active,
            ServiceStatus.Inactive => ContractsServiceStatus.Inactive,
            ServiceStatus.Maintenance => ContractsServiceStatus.Maintenance,
            ServiceStatus.Error => ContractsServiceStatus.Error,
            _ => ContractsServiceStatus.Unspecified
        };
    }

    // ==========================================
    // UserAssignmentType
    // ==========================================

    public static UserAssignmentType ToClientEnum(this ContractsUserAssignmentType protoEnum)
    {
        // Unlike the other switches, the default here is a real assignment kind rather than an
        // empty or unknown one. An unmatched value is reported as OrganizationPosition, and
        // callers cannot tell it apart from a genuine OrganizationPosition.
        return protoEnum switch
        {
            ContractsUserAssignmentType.OrganizationPosition => UserAssignmentType.OrganizationPosition,
            ContractsUserAssignmentType.ServiceRole => UserAssignmentType.ServiceRole,
            ContractsUserAssignmentType.OrganizationRole => UserAssignmentType.OrganizationRole,
            ContractsUserAssignmentType.Combined => UserAssignmentType.Combined,
            ContractsUserAssignmentType.Temporary => UserAssignmentType.Temporary,
            ContractsUserAssignmentType.Delegated => UserAssignmentType.Delegated,
            _ => UserAssignmentType.OrganizationPosition
        };
    }

    /// <summary>
    /// All six names map one to one, so a named value survives a round trip through ToClientEnum
    /// unchanged.
    /// </summary>
    public static ContractsUserAssignmentType ToProtoEnum(this UserAssignmentType clientEnum)
    {
        // An unmatched client value is sent as OrganizationPosition, the same real kind used as
        // the default when reading.
        return clientEnum switch
        {
            UserAssignmentType.OrganizationPosition => ContractsUserAssignmentType.OrganizationPosition,
            UserAssignmentType.ServiceRole => ContractsUserAssignmentType.ServiceRole,
            UserAssignmentType.OrganizationRole => ContractsUserAssignmentType.OrganizationRole,
            UserAssignmentType.Combined => ContractsUserAssignmentType.Combined,
            UserAssignmentType.Temporary => ContractsUserAssignmentType.Temporary,
            UserAssignmentType.Delegated => ContractsUserAssignmentType.Delegated,
            _ => ContractsUserAssignmentType.OrganizationPosition
        };
    }

    // ==========================================
    // RegistrationSource
    // ==========================================

    public static RegistrationSource ToClientEnum(this ContractsRegistrationSource protoEnum)
    {
        // Unknown has an explicit arm and is also the default. An Unknown input and an unlisted
        // value both give RegistrationSource.Unknown.
        return protoEnum switch
        {
            ContractsRegistrationSource.Unknown => RegistrationSource.Unknown,
            ContractsRegistrationSource.Telegram => RegistrationSource.Telegram,
            ContractsRegistrationSource.Web => RegistrationSource.Web,
            ContractsRegistrationSource.Mobile => RegistrationSource.Mobile,
            ContractsRegistrationSource.Api => RegistrationSource.Api,
            _ => RegistrationSource.Unknown
        };
    }

    /// <summary>
    /// Reverse of the source mapping above, with the same five names and the same Unknown default.
    /// </summary>
    public static ContractsRegistrationSource ToProtoEnum(this RegistrationSource clientEnum)
    {
        // A client source added without an arm here is sent as Unknown, so the server receives no
        // error, only a lost source.
        return clientEnum switch
        {
            RegistrationSource.Unknown => ContractsRegistrationSource.Unknown,
            RegistrationSource.Telegram => ContractsRegistrationSource.Telegram,
            RegistrationSource.Web => ContractsRegistrationSource.Web,
            RegistrationSource.Mobile => ContractsRegistrationSource.Mobile,
            RegistrationSource.Api => ContractsRegistrationSource.Api,
            _ => ContractsRegistrationSource.Unknown
        };
    }

    // ==========================================
    // RegistrationStatus
    // ==========================================

    public static RegistrationStatus ToClientEnum(this ContractsRegistrationStatus protoEnum)
    {
        // An unlisted status is read as Pending, never as Approved, Rejected, Cancelled or
        // Expired.
        return protoEnum switch
        {
            ContractsRegistrationStatus.Pending => RegistrationStatus.Pending,
            ContractsRegistrationStatus.Approved => RegistrationStatus.Approved,
            ContractsRegistrationStatus.Rejected => RegistrationStatus.Rejected,
            ContractsRegistrationStatus.Cancelled => RegistrationStatus.Cancelled,
            ContractsRegistrationStatus.Expired => RegistrationStatus.Expired,
            _ => RegistrationStatus.Pending
        };
    }

    /// <summary>
    /// Reverse of the status mapping above; each of the five named statuses maps to the member of
    /// the same name.
    /// </summary>
    public static ContractsRegistrationStatus ToProtoEnum(this RegistrationStatus clientEnum)
    {
        // An unmatched client status is sent as Pending, the same default as when reading.
        return clientEnum switch
        {
            RegistrationStatus.Pending => ContractsRegistrationStatus.Pending,
            RegistrationStatus.Approved => ContractsRegistrationStatus.Approved,
            RegistrationStatus.Rejected => ContractsRegistrationStatus.Rejected,
            RegistrationStatus.Cancelled => ContractsRegistrationStatus.Cancelled,
            RegistrationStatus.Expired => ContractsRegistrationStatus.Expired,
            _ => ContractsRegistrationStatus.Pending
        };
    }

    // ==========================================
    // CounterpartyType
    // ==========================================

    public static CounterpartyType ToClientEnum(this ContractsCounterpartyType protoEnum)
    {
        // Covers seven names including Unknown, and anything else also becomes Unknown. For
        // example, a number outside the named members yields the same result as an explicit
        // Unknown.
        return protoEnum switch
        {
            ContractsCounterpartyType.Unknown => CounterpartyType.Unknown,
            ContractsCounterpartyType.Client => CounterpartyType.Client,
            ContractsCounterpartyType.Supplier => CounterpartyType.Supplier,
            ContractsCounterpartyType.Partner => CounterpartyType.Partner,
            ContractsCounterpartyType.Competitor => CounterpartyType.Competitor,
            ContractsCounterpartyType.Government => CounterpartyType.Government,
            ContractsCounterpartyType.Internal => CounterpartyType.Internal,
            _ => CounterpartyType.Unknown
        };
    }

    /// <summary>
    /// Reverse of the counterparty mapping above, listing the same seven names.
    /// </summary>
    public static ContractsCounterpartyType ToProtoEnum(this CounterpartyType clientEnum)
    {
        // Converting each of the seven named values in either direction and back gives the
        // original value. An unmatched client value goes out as ContractsCounterpartyType.Unknown.
        return clientEnum switch
        {
            CounterpartyType.Unknown => ContractsCounterpartyType.Unknown,
            CounterpartyType.Client => ContractsCounterpartyType.Client,
            CounterpartyType.Supplier => ContractsCounterpartyType.Supplier,
            CounterpartyType.Partner => ContractsCounterpartyType.Partner,
            CounterpartyType.Competitor => ContractsCounterpartyType.Competitor,
            CounterpartyType.Government => ContractsCounterpartyType.Government,
            CounterpartyType.Internal => ContractsCounterpartyType.Internal,
            _ => ContractsCounterpartyType.Unknown
        };
    }
}
