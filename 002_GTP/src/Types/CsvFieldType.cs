namespace GTP.Models
{
    /// <summary>
    /// The field a column of an imported CSV file goes to.
    /// </summary>
    public enum CsvFieldType
    {
        Ignore,
        FirstName,
        LastName,
        Class,
        SPU,
        BusChild,
        BirthDate,
        Street,
        ZipCode,
        City,
        AdditionalInfo,
        Email
    }
}
