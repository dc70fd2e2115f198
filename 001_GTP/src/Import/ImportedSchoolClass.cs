/*
 * Holds one class name. The importers add each exact name only once.
 */
namespace GTP.Import
{
    public class ImportedSchoolClass
    {
        public string Name { get; set; }
    }
}
