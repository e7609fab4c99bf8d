/*
 * Data holders: a category's folders, file masks, minimum age, admin flag and size, and a run's
 * freed bytes with deleted and skipped counts.
 */
using System.Collections.Generic;

namespace Vallalin
{
    public class CleanCategory
    {
        public string Key, Title, Desc;
        public bool Admin, DefaultOn = true;
        public int MinAgeHours, Files;
        public List<string> Dirs = new List<string>(), Masks = new List<string>();
        public long Size = -1;
    }

    public class CleanResult { public long Freed; public int Deleted, Skipped; }
}
