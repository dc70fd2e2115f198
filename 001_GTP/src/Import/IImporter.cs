/*
 * Contract shared by the student importers: read the file at path into an ImportResult and report
 * progress.
 */
using GTP.Entities;
using System.Collections.ObjectModel;

namespace GTP.Import
{
    public interface IImporter
    {
        ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress);
    }
}
