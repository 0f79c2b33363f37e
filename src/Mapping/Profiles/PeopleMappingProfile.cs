/*
 * Registers three AutoMapper maps, PersonDto to PersonInfo, PositionDto to PositionInfo and
 * EmployeeDto to EmployeeInfo, and builds each one the same way. The map is created with its
 * explicit enum or salary rules and kept in a local. The local is then passed to the
 * CommonMappingProfile helpers, one member per call. Members not named in these calls keep
 * AutoMapper's match by name.
 */
using AuthClient.Models.Employee;
using AuthClient.Models.Person;
using AuthClient.Models.Position;
using AuthServer.Contracts;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга физических лиц, должностей и сотрудников (gRPC DTO -> модели клиента)
/// </summary>
public class PeopleMappingProfile : CommonMappingProfile
{
    /// <summary>
    /// Пустые строки необязательных полей становятся null, даты из Unix-секунд (0 = нет даты)
    /// становятся DateTime/DateTime?, перечисления приходят числами и приводятся явно.
    /// </summary>
    public PeopleMappingProfile()
    {
        // PersonDto -> PersonInfo
        var person = CreateMap<PersonDto, PersonInfo>()
            .ForMember(dest => dest.Gender, opt => opt.MapFrom(src => (Gender)src.Gender))
            .ForMember(dest => dest.PersonType, opt => opt.MapFrom(src => (PersonType)src.PersonType));
        // Each call adds a rule for one member of the person map. For example, a person whose
        // middle name is sent as "" gets MiddleName null.
        MapEmptyStringToNull(person, dest => dest.MiddleName, src => src.MiddleName);
        MapEmptyStringToNull(person, dest => dest.Email, src => src.Email);
        MapEmptyStringToNull(person, dest => dest.Phone, src => src.Phone);
        MapEmptyStringToNull(person, dest => dest.UserId, src => src.UserId);
        MapEmptyStringToNull(person, dest => dest.Notes, src => src.Notes);
        // BirthDate and ModifyDate are nullable while CreateDate is not, so a 0 birth date gives
        // null but a 0 create date still gives a DateTime value.
        MapNullableUnixTimestamp(person, dest => dest.BirthDate, src => src.BirthDate);
        MapUnixTimestamp(person, dest => dest.CreateDate, src => src.CreateDate);
        MapNullableUnixTimestamp(person, dest => dest.ModifyDate, src => src.ModifyDate);

        // PositionDto -> PositionInfo (оклады приходят как double; 0 и меньше = не задан)
        var position = CreateMap<PositionDto, PositionInfo>()
            .ForMember(dest => dest.MinSalary, opt => opt.MapFrom(src =>
                src.MinSalary > 0 ? (decimal?)src.MinSalary : null))
            .ForMember(dest => dest.MaxSalary, opt => opt.MapFrom(src =>
                src.MaxSalary > 0 ? (decimal?)src.MaxSalary : null));
        // The salary rules set at map creation work like this: a MinSalary of 45000.5 becomes
        // 45000.5m, and 0 or -1 becomes null.
        MapEmptyStringToNull(position, dest => dest.Description, src => src.Description);
        MapEmptyStringToNull(position, dest => dest.ExternalCode, src => src.ExternalCode);
        MapEmptyStringToNull(position, dest => dest.Category, src => src.Category);
        MapEmptyStringToNull(position, dest => dest.Requirements, src => src.Requirements);
        MapEmptyStringToNull(position, dest => dest.Responsibilities, src => src.Responsibilities);
        MapEmptyStringToNull(position, dest => dest.AdditionalInfo, src => src.AdditionalInfo);
        MapEmptyStringToNull(position, dest => dest.DepartmentId, src => src.DepartmentId);
        MapUnixTimestamp(position, dest => dest.CreateDate, src => src.CreateDate);
        MapNullableUnixTimestamp(position, dest => dest.ModifyDate, src => src.ModifyDate);

        // EmployeeDto -> EmployeeInfo
        var employee = CreateMap<EmployeeDto, EmployeeInfo>()
            .ForMember(dest => dest.EmployeeStatus, opt => opt.MapFrom(src => (EmployeeStatus)src.EmployeeStatus));
        // EmployeeStatus, set above, is a plain integer cast, so a number the client enum lacks
        // still maps without an error. DepartmentId and PositionId become null when sent empty.
        MapEmptyStringToNull(employee, dest => dest.DepartmentId, src => src.DepartmentId);
        MapEmptyStringToNull(employee, dest => dest.PositionId, src => src.PositionId);
        MapEmptyStringToNull(employee, dest => dest.TerminationReason, src => src.TerminationReason);
        MapEmptyStringToNull(employee, dest => dest.EmployeeNumber, src => src.EmployeeNumber);
        MapEmptyStringToNull(employee, dest => dest.Notes, src => src.Notes);
        // An employee sent with termination_date 0 gets TerminationDate null, while CreateDate
        // always receives a DateTime.
        MapNullableUnixTimestamp(employee, dest => dest.HireDate, src => src.HireDate);
        MapNullableUnixTimestamp(employee, dest => dest.TerminationDate, src => src.TerminationDate);
        MapUnixTimestamp(employee, dest => dest.CreateDate, src => src.CreateDate);
        MapNullableUnixTimestamp(employee, dest => dest.ModifyDate, src => src.ModifyDate);
    }
}
