using AuthClient.Mapping.Converters;
using AutoMapper;
using System.Linq.Expressions;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга с общими настройками и конвертерами
/// </summary>
public class CommonMappingProfile : Profile
{
    /// <summary>
    /// Settings set here apply to every map created in this profile and in profiles derived from
    /// it, so maps defined in subclasses inherit null collections and null destination values.
    /// </summary>
    public CommonMappingProfile()
        : base()
    {
        // Разрешены null коллекции
        AllowNullCollections = true;

        // Разрешены null destination values
        AllowNullDestinationValues = true;
    }

    /// <summary>
    /// Хелпер метод для маппинга Unix timestamp в DateTime
    /// </summary>
    protected IMappingExpression<TSource, TDestination> MapUnixTimestamp<TSource, TDestination>(
        IMappingExpression<TSource, TDestination> mapping,
        Expression<Func<TDestination, DateTime>> destMember,
        Expression<Func<TSource, long>> sourceMember)
    {
        // Returns the same mapping expression, so calls to these helpers can be chained with
        // further ForMember calls.
        return mapping.ForMember(destMember, opt =>
        {
            // The conversion reads the source through sourceMember, so the source property need
            // not share a name with the destination.
            opt.ConvertUsing<long>(new UnixTimestampToDateTimeConverter(), sourceMember);
        });
    }

    /// <summary>
    /// Хелпер метод для маппинга Unix timestamp в nullable DateTime
    /// </summary>
    protected IMappingExpression<TSource, TDestination> MapNullableUnixTimestamp<TSource, TDestination>(
        IMappingExpression<TSource, TDestination> mapping,
        Expression<Func<TDestination, DateTime?>> destMember,
        Expression<Func<TSource, long>> sourceMember)
    {
        return mapping.ForMember(destMember, opt =>
        {
            // The destination is DateTime?, so the converter's result may be null.
            opt.ConvertUsing<long>(new UnixTimestampToNullableDateTimeConverter(), sourceMember);
        });
    }

    /// <summary>
    /// Хелпер метод для замены пустых строк на null
    /// </summary>
    protected IMappingExpression<TSource, TDestination> MapEmptyStringToNull<TSource, TDestination>(
        IMappingExpression<TSource, TDestination> mapping,
        Expression<Func<TDestination, string?>> destMember,
        Expression<Func<TSource, string?>> sourceMember)
    {
        return mapping.ForMember(destMember, opt =>
        {
            // A null source value is passed to the converter as well, since the member type is
            // string?.
            opt.ConvertUsing<string?>(new EmptyStringToNullConverter(), sourceMember);
        });
    }

}
