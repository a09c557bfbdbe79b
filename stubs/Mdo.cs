// Stands in for the VistA access library (gov.va.medora.*), which can't be had here:
// the site table and the records that the program hands to the APIs. A site table file
// has one data source a line: site ID, site name ("City, ST"), modality, source.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using gov.va.medora.utils;

namespace gov.va.medora.mdo
{
    public class DataSource
    {
        public string Modality;
        /// <summary>
        /// For the stand-in, the path of the site's abstracts file.
        /// </summary>
        public string Source;
    }

    public class Site
    {
        public string Name;
        public List<DataSource> Sources = new List<DataSource>();

        public DataSource getDataSourceByModality(string modality)
        {
            return Sources.FirstOrDefault(src => src.Modality == modality);
        }
    }

    public class SiteTable
    {
        /// <summary>
        /// Site by site ID.
        /// </summary>
        public SortedList Sites = new SortedList();

        /// <summary>
        /// A relative source is taken from the site table file's folder.
        /// </summary>
        public SiteTable(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (string[] fields in TabFile.read(path))
            {
                Site site = getSite(fields[0]);
                if (site == null)
                {
                    site = new Site { Name = fields[1] };
                    Sites.Add(fields[0], site);
                }
                site.Sources.Add(new DataSource { Modality = fields[2], Source = Path.Combine(folder, fields[3]) });
            }
        }

        public Site getSite(string id)
        {
            return (Site)Sites[id];
        }
    }

    public class User
    {
        public PersonName Name;
        public KeyValuePair<string, string> LogonSiteId;
        public string LogonSiteUid, PermissionString;
        public SocSecNum SSN;
    }

    public class PersonName
    {
        public readonly string Text;
        public PersonName(string name) { Text = name; }
    }

    public class SocSecNum
    {
        public readonly string Text;
        public SocSecNum(string ssn) { Text = ssn; }
    }

    public class OncologyExtract
    {
        public string[] Text;
    }
}
