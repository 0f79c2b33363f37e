namespace AuthClient.Models.Counterparty;

/// <summary>
/// Информация о контрагенте
/// </summary>
public class CounterpartyInfo
{
    /// <summary>
    /// Идентификатор контрагента
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Юридическое наименование
    /// </summary>
    public string LegalName { get; set; } = string.Empty;

    /// <summary>
    /// Торговое (краткое) наименование
    /// </summary>
    public string TradingName { get; set; } = string.Empty;

    /// <summary>
    /// Тип контрагента
    /// </summary>
    public CounterpartyType Type { get; set; }

    /// <summary>
    /// Налоговый идентификатор
    /// </summary>
    public string? TaxId { get; set; }

    /// <summary>
    /// Регистрационный номер
    /// </summary>
    public string? RegistrationNumber { get; set; }

    /// <summary>
    /// Номер плательщика НДС
    /// </summary>
    public string? VatNumber { get; set; }

    /// <summary>
    /// Юридический адрес
    /// </summary>
    public string LegalAddress { get; set; } = string.Empty;

    /// <summary>
    /// Город
    /// </summary>
    public string City { get; set; } = string.Empty;

    /// <summary>
    /// Регион
    /// </summary>
    public string Region { get; set; } = string.Empty;

    /// <summary>
    /// Почтовый индекс
    /// </summary>
    public string PostalCode { get; set; } = string.Empty;

    /// <summary>
    /// Код страны
    /// </summary>
    public string CountryCode { get; set; } = string.Empty;

    /// <summary>
    /// Юрисдикция
    /// </summary>
    public string Jurisdiction { get; set; } = string.Empty;

    /// <summary>
    /// Данные, специфичные для юрисдикции
    /// </summary>
    public string? JurisdictionSpecificData { get; set; }

    /// <summary>
    /// Веб-сайт
    /// </summary>
    public string Website { get; set; } = string.Empty;

    /// <summary>
    /// Активен ли контрагент
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreateDate { get; set; }

    /// <summary>
    /// Дата изменения
    /// </summary>
    public DateTime? ModifyDate { get; set; }

    /// <summary>
    /// Контакты контрагента
    /// </summary>
    public List<CounterpartyContact>? Contacts { get; set; }
}
