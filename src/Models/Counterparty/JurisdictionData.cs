namespace AuthClient.Models.Counterparty;

/// <summary>
/// Юрисдикционные (регистрационные) данные контрагента
/// </summary>
public class JurisdictionData
{
    /// <summary>
    /// Юрисдикция
    /// </summary>
    public string Jurisdiction { get; set; } = string.Empty;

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
    /// Организационно-правовая форма
    /// </summary>
    public string? LegalForm { get; set; }

    /// <summary>
    /// Регулирующий орган
    /// </summary>
    public string? RegulatoryAuthority { get; set; }

    /// <summary>
    /// Номер лицензии
    /// </summary>
    public string? LicenseNumber { get; set; }

    /// <summary>
    /// Дата регистрации
    /// </summary>
    public DateTime? RegistrationDate { get; set; }

    /// <summary>
    /// Дополнительные данные
    /// </summary>
    public string? AdditionalData { get; set; }
}
