// Stands in for the Future Electronics part-lookup web-service proxy. Nothing goes over the network:
// each call is answered from the stand-in's own catalogue (see Catalogue).
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;

namespace FutureElectronics
{
    public class PartLookup
    {
        /// <summary>
        /// In this stub, Url is fixed with no setter, and Credentials is stored but never read. On
        /// a web-service proxy, Url can be set, and both it and Credentials are used for each
        /// request.
        /// </summary>
        public string Url
        {
            get { return "http://localhost/FutureElectronics/PartLookup.asmx"; }
        }

        public ICredentials Credentials { get; set; }

        /// <summary>
        /// Parts with the text in any of their text fields or attribute values, ignoring case.
        /// Returns numRecords of them from the 0-based startPosition; Result[0].TotalRecords
        /// counts them all.
        /// </summary>
        public DSPartInfoByKeyword KeyWordSearch(string text, int numRecords, int startPosition, Options options)
        {
            string wanted = text ?? "";
            return Search(new DSPartInfoByKeyword(), delegate(DSPartInfoByDistributorPartNumber.PartRow part)
            {
                return HasOptions(part, options) && ContainsText(part, wanted);
            }, startPosition, numRecords);
        }

        /// <summary>
        /// Parts whose manufacturer part number is the given one, ignoring case.
        /// </summary>
        public DSPartInfoByMfrPartNumber SearchByManufacturerPartNumber(string manufacturerPartNumber)
        {
            return Search(new DSPartInfoByMfrPartNumber(), delegate(DSPartInfoByDistributorPartNumber.PartRow part)
            {
                return SameText(part["ManufacturerPartNumber"], manufacturerPartNumber);
            }, 0, int.MaxValue);
        }

        /// <summary>
        /// The part with this ItemNo and its extended attributes; no Part row when there is none.
        /// </summary>
        public DSPartInfoByDistributorPartNumber GetPartByByDistributorPartNumber(string distributorPartNumber)
        {
            DSPartInfoByDistributorPartNumber results = new DSPartInfoByDistributorPartNumber();
            DSPartInfoByDistributorPartNumber catalogue = Catalogue.Parts;
            lock (catalogue)
            {
                foreach (DSPartInfoByDistributorPartNumber.PartRow part in catalogue.Part.Rows)
                {
                    if (SameText(part["ItemNo"], distributorPartNumber))
                    {
                        Catalogue.Copy(part, results.Part);
                        foreach (DSPartInfoByDistributorPartNumber.ExtendedAttributesRow extended in part.GetExtendedAttributesRows())
                        {
                            Catalogue.Copy(extended, results.ExtendedAttributes);
                            foreach (DSPartInfoByDistributorPartNumber.AttributeRow attribute in extended.GetAttributeRows())
                            {
                                Catalogue.Copy(attribute, results.Attribute);
                            }
                        }
                    }
                }
            }
            results.AcceptChanges();
            return results;
        }

        private static T Search<T>(T results, Predicate<DSPartInfoByDistributorPartNumber.PartRow> match, int start, int count) where T : PartSearchDataSet
        {
            List<DataRow> found = new List<DataRow>();
            DSPartInfoByDistributorPartNumber catalogue = Catalogue.Parts;
            lock (catalogue)
            {
                foreach (DSPartInfoByDistributorPartNumber.PartRow part in catalogue.Part.Rows)
                {
                    if (match(part))
                    {
                        found.Add(part);
                    }
                }

                start = Math.Max(start, 0);
                for (int i = start; i < found.Count && i - start < count; i++)
                {
                    Catalogue.Copy(found[i], results.Part);
                }
            }

            DataRow total = results.Result.NewRow();
            total["TotalRecords"] = found.Count;
            results.Result.Rows.Add(total);
            results.AcceptChanges();
            return results;
        }

        private static bool HasOptions(DataRow part, Options options)
        {
            if ((options & Options.AvailableSoon) != 0 && (int)part["AvailableToSell"] <= 0)
            {
                return false;
            }
            if ((options & Options.LeadFreeOnly) != 0 && !SameText(part["LeadFree"], "Yes"))
            {
                return false;
            }
            if ((options & Options.RohsCompliantOnly) != 0 && !SameText(part["Rohs"], "Yes"))
            {
                return false;
            }
            return true;
        }

        private static bool ContainsText(DSPartInfoByDistributorPartNumber.PartRow part, string text)
        {
            foreach (DataColumn column in part.Table.Columns)
            {
                if (column.DataType == typeof(string) && Contains(part[column], text))
                {
                    return true;
                }
            }
            foreach (DSPartInfoByDistributorPartNumber.ExtendedAttributesRow extended in part.GetExtendedAttributesRows())
            {
                foreach (DSPartInfoByDistributorPartNumber.AttributeRow attribute in extended.GetAttributeRows())
                {
                    if (Contains(attribute["Value"], text))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool Contains(object value, string text)
        {
            string s = value as string;
            return s != null && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool SameText(object value, string text)
        {
            return string.Equals(value as string, text, StringComparison.OrdinalIgnoreCase);
        }
    }
}
