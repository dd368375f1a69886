/*
 * Defines the JSON shapes exchanged with an external company-data service: users, token claims,
 * socket messages, export listings, upload rows, and nested company records with address,
 * coordinates, region, contact data, key figures, industry codes and persons. It also defines
 * OSCompSimpleData, a flattened company row that a configured OSImpMappingData list links to
 * logical target fields, either by reflection on property names or through GetFieldByName.
 * IsAddressBlackListed sets AdrID to -1 on a hit, and FillDubCount sets it to a found record's ID
 * or to 0. Import writes new Address records only while AdrID is 0, so a row already matched or
 * blacklisted is skipped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Cobra.Common;
using Cobra.Common.Database.Data;
using Cobra.Common.Duplicates.Interfaces;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Newtonsoft.Json;
using static evbeTia.FormOSDataImport;


namespace OSUtilityLibraries
{
    /// <summary>
    /// Deserialization target for a user record: each property is bound to the camelCase JSON key
    /// in its attribute, and Scopes stays null when the key is absent.
    /// </summary>
    public class UserInfo
    {
        [JsonProperty("id")]
        public string UserID { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("firstName")]
        public string Firstname { get; set; }
        [JsonProperty("language")]
        public string Language { get; set; }
        [JsonProperty("lastName")]
        public string Lastname { get; set; }

        [JsonProperty("scopes")]
        public List<string> Scopes { get; set; }
    }

    /// <summary>
    /// Token claims read by their registered short names: aud, sub (bound to UserID), iss and jti,
    /// plus the extra "exb" key bound to ExternalID.
    /// </summary>
    public class JWTInfo
    {

        [JsonProperty("aud")]
        public string Aud { get; set; }
        [JsonProperty("sub")]
        public string UserID { get; set; }
        [JsonProperty("iss")]
        public string Iss { get; set; }
        [JsonProperty("jti")]
        public string JTI { get; set; }
        [JsonProperty("exb")]
        public string ExternalID { get; set; }
    }

    /// <summary>
    /// Inner object of WSMessage; all three values are carried as plain strings.
    /// </summary>
    public class WSPayload
    {
        [JsonProperty("exportId")]
        public string ExportId { get; set; }
        [JsonProperty("token")]
        public string Token { get; set; }
        [JsonProperty("externalID")]
        public string ExternalID { get; set; }
    }

    /// <summary>
    /// Payload is a public field rather than a property; Json.NET still honours its JsonProperty
    /// attribute, so it reads and writes as "payload".
    /// </summary>
    public class WSMessage
    {
        [JsonProperty("payload")]
        public WSPayload Payload;
        [JsonProperty("destination")]
        public string Destination { get; set; }
    }

    /// <summary>
    /// Only ID and ChangeType have JSON names set; Check and CreateDate have no attribute and so
    /// use their member names as JSON keys.
    /// </summary>
    public class OSBlock
    {
        [JsonProperty("ID")]
        public string ID { get; set; }
        [JsonProperty("changeType")]
        public string ChangeType { get; set; }

        public int Check { get; set; }

        public DateTime CreateDate { get; set; }
    }

    /// <summary>
    /// One export entry: "count" is bound to Exported, and "date" is kept as a string rather than a
    /// DateTime.
    /// </summary>
    public class OSExports
    {
        [JsonProperty("id")]
        public string ID { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        /// <summary>
        /// An integer, so a JSON value that is not a whole number fails deserialization.
        /// </summary>
        [JsonProperty("count")]
        public int Exported { get; set; }
        [JsonProperty("user")]
        public OSExportUser user { get; set; }

        [JsonProperty("price")]
        public OSExportPrice price { get; set; }
        [JsonProperty("date")]
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// Nested "user" object of an export, holding only an ID and a display name.
    /// </summary>
    public class OSExportUser
    {
        [JsonProperty("id")]
        public string ID { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Nested "price" object; only the "netto" value is read, as a double.
    /// </summary>
    public class OSExportPrice
    {
        [JsonProperty("netto")]
        public double NettoPrice { get; set; }
    }

    //Class for an anonymouse description of a company
    public class OSCompData
    {
        /// <summary>
        /// The company identifier is an int here, whereas OSUploadData carries it as the string
        /// optiCompanyId.
        /// </summary>
        [JsonProperty("company_id")]
        public int ID { get; set; }

        [JsonProperty("company_name")]
        public string CompanyNameFull { get; set; }

        /// <summary>
        /// A list of name lines rather than one string, so a company name may span several entries.
        /// </summary>
        [JsonProperty("postal_company_name")]
        public List<string> CompanyNameFormat { get; set; }

        /// <summary>
        /// This and the following nested objects are public fields; Json.NET binds them like
        /// properties, and they stay null when the key is missing.
        /// </summary>
        [JsonProperty("address")]
        public OSCompAddress Address;

        [JsonProperty("coordinate")]
        public OSCompCoordinate Coordinate;

        [JsonProperty("geo_political_admin")]
        public OSCompAdmin Admin;

        [JsonProperty("communication")]
        public OSCompComm Communication;

        [JsonProperty("key_figures")]
        public OSCompKeyFigures KeyFigures;

        /// <summary>
        /// The JSON key "industry_codes" fills a list of code/text pairs.
        /// </summary>
        [JsonProperty("industry_codes")]
        public List<OSCompOperationMode> OperationMode;

        /// <summary>
        /// Each entry of "persons" becomes one OSPersData; OSCompSimpleData.Person and PersCount
        /// drive the per-person import.
        /// </summary>
        [JsonProperty("persons")]
        public List<OSPersData> Person;
    }

    /// <summary>
    /// Outgoing row with lowercase property names matching the JSON keys; every value, including
    /// the company ID, is a string.
    /// </summary>
    public class OSUploadData
    {
        [JsonProperty("optiCompanyId")]
        public string optiCompanyId { get; set; }

        [JsonProperty("companyName")]
        public string companyName { get; set; }

        [JsonProperty("postalCode")]
        public string postalCode { get; set; }

        [JsonProperty("place")]
        public string place { get; set; }

        [JsonProperty("street")]
        public string street { get; set; }

        [JsonProperty("houseNumber")]
        public string houseNumber { get; set; }
    }

    //Class for an anonymouse description of a company address
    public class OSCompAddress
    {
        /// <summary>
        /// JSON "postal_code" and "place" map to ZipCode and City.
        /// </summary>
        [JsonProperty("postal_code")]
        public string ZipCode { get; set; }

        [JsonProperty("place")]
        public string City { get; set; }

        [JsonProperty("street")]
        public string Street { get; set; }

        [JsonProperty("house_number")]
        public string HouseNo { get; set; }

        [JsonProperty("district")]
        public string District { get; set; }
    }

    //Class for an anonymouse description of a company address coordinate
    public class OSCompCoordinate
    {
        /// <summary>
        /// Coordinates are kept as strings, so no numeric parsing or range check happens on read.
        /// </summary>
        [JsonProperty("latitude")]
        public string Latitude { get; set; }

        [JsonProperty("longitude")]
        public string Longitude { get; set; }
    }

    //Class for an anonymouse description of a company admin
    public class OSCompAdmin
    {
        /// <summary>
        /// Region names and the municipality key are all read as raw strings.
        /// </summary>
        [JsonProperty("municipality_key")]
        public string MunicipalityKey { get; set; }

        [JsonProperty("federal_state_name")]
        public string FederalStateName { get; set; }

        [JsonProperty("district_name")]
        public string DistrictName { get; set; }

        [JsonProperty("municipality_name")]
        public string MunicipalityName { get; set; }
    }

    //Class for an anonymouse description of a company communication
    public class OSCompComm
    {
        /// <summary>
        /// "phone" maps to LandlineNo and "domain" to Url.
        /// </summary>
        [JsonProperty("phone")]
        public string LandlineNo { get; set; }

        [JsonProperty("mobile")]
        public string MobilePhoneNo { get; set; }

        [JsonProperty("fax")]
        public string FaxNo { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("domain")]
        public string Url { get; set; }
    }

    //Class for an anonymouse description of a company operation mode
    public class OSCompOperationMode
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    //Class for an anonymouse description of company figures
    public class OSCompKeyFigures
    {
        /// <summary>
        /// The founding date stays a string here; Import later runs DateTime.Parse on the flattened
        /// FoundationDate when a mapping targets it.
        /// </summary>
        [JsonProperty("founding_date")]
        public string FoundingDate { get; set; }

        [JsonProperty("legal_form")]
        public string LegalForm { get; set; }

        [JsonProperty("sales_tax_id")]
        public string SalesTaxID { get; set; }

        /// <summary>
        /// Sales and employee figures are read as strings, not numbers.
        /// </summary>
        [JsonProperty("sales")]
        public string SalesClass { get; set; }

        [JsonProperty("employees")]
        public string EmployeesClass { get; set; }
    }

    //Class for an anonymouse description of persons
    public class OSPersData
    {
        /// <summary>
        /// The JSON "salutation" value is stored in Gender; Import writes it to the target mapped
        /// for "Anrede".
        /// </summary>
        [JsonProperty("salutation")]
        public string Gender { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("first_name")]
        public string Firstname { get; set; }

        [JsonProperty("last_name")]
        public string Lastname { get; set; }

        [JsonProperty("position")]
        public string Position { get; set; }

    }


    /// <summary>
    /// Plain holder with no JSON attributes, so serialization uses the member names; the empty
    /// constructor leaves every member at its default.
    /// </summary>
    public class SSEvent
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public string Data { get; set; }

        public string ExportId { get; set; }

        public SSEvent()
        {

        }
    }

    /// <summary>
    /// Flat, one-level view of a company plus its persons. Mapping entries name these properties
    /// through F_OSLog, so renaming one breaks both the reflection lookups and the GetFieldByName
    /// switch.
    /// </summary>
    public class OSCompSimpleData
    {
        /// <summary>
        /// This and the next two fields are resolved once per instance by the constructor and are
        /// used only by FillDubCount's mode 2.
        /// </summary>
        IDuplicatesController duplicatesController;

        IDuplicatesPlugin dupPlugin;

        /// <summary>
        /// Keyed by table logical name; FillDubCount reads only the "ADDRESSES" entry.
        /// </summary>
        Dictionary<string, List<Cobra.Common.Duplicates.Classes.DuplicatesFieldDefinition>> dupConfig;

        public int ID { get; set; }

        public string CompanyNameFull { get; set; }

        public string CompanyName1 { get; set; }

        public string CompanyName2 { get; set; }

        public string CompanyName3 { get; set; }

        public string CompanyName4 { get; set; }

        public string ZipCode { get; set; }

        public string City { get; set; }

        public string Street { get; set; }

        public string HouseNo { get; set; }

        public string Latitude { get; set; }

        public string Longitude { get; set; }

        public string MunicipalityKey { get; set; }

        public string FederalStateName { get; set; }

        public string DistrictName { get; set; }

        public string MunicipalityName { get; set; }

        public string LandlineNo { get; set; }

        public string MobilePhoneNo { get; set; }

        public string FaxNo { get; set; }

        public string Email { get; set; }

        public string Url { get; set; }

        public string BrancheCode { get; set; }

        public string BrancheText { get; set; }

        public string FoundationDate { get; set; }

        public string LegalForm { get; set; }

        public string SalesTaxID { get; set; }

        public string EmployeesClass { get; set; }

        public string SalesClass { get; set; }

        /// <summary>
        /// Import reads Person[0] to Person[PersCount - 1], so when persons are imported this list
        /// must hold at least PersCount entries.
        /// </summary>
        public List<OSPersData> Person;

        public int PersCount { get; set; }

        public string PersGender { get; set; }

        public string PersTitle { get; set; }

        public string PersFirstname { get; set; }

        public string PersLastname { get; set; }

        /// <summary>
        /// Overwritten by Import with each person's position in turn, so after Import it holds the
        /// last imported person's position.
        /// </summary>
        public string PersPositions { get; set; }

        /// <summary>
        /// Set by FillDubCount to "Dublette" when a match is found and to "keine Dublette"
        /// otherwise.
        /// </summary>
        public string DubCount { get; set; }

        /// <summary>
        /// 0 means no match, and Import acts only on 0; FillDubCount stores a found record's ID
        /// here, and IsAddressBlackListed sets -1.
        /// </summary>
        public int AdrID { get; set; }

        /// <summary>
        /// Replaced with a new list by each Import; it receives the company's ID first and then
        /// each person's ID in creation order.
        /// </summary>
        public List<int> CobraID { get; set; }

        /// <summary>
        /// Each new instance resolves the duplicates controller from the container and reads the
        /// active plugin's configuration, so the container must be set up before any row is
        /// constructed.
        /// </summary>
        public OSCompSimpleData()
        {
            this.duplicatesController = CobraMain.Container.ResolveType<IDuplicatesController>();
            this.dupPlugin = this.duplicatesController.ActiveDuplicatesPlugin;
            this.dupConfig = this.dupPlugin.GetConfiguration();
        }

        /// <summary>
        /// Exact, case-sensitive name match over the flat string properties. ID is converted to
        /// text and so is never null; any other name, including PersCount, AdrID, DubCount and
        /// CobraID, returns null. Example: "ZipCode" gives the zip code, while "zipcode" gives
        /// null. Import treats that null as empty and skips the mapping.
        /// </summary>
        public string GetFieldByName(string FieldName)
        {
            switch (FieldName)
            {
                case "ID":
                    return this.ID.ToString();

                case "CompanyNameFull":
                    return this.CompanyNameFull;

                case "CompanyName1":
                    return this.CompanyName1;

                case "CompanyName2":
                    return this.CompanyName2;

                case "CompanyName3":
                    return this.CompanyName3;

                case "CompanyName4":
                    return this.CompanyName4;

                case "ZipCode":
                    return this.ZipCode;

                case "City":
                    return this.City;

                case "Street":
                    return this.Street;

                case "HouseNo":
                    return this.HouseNo;

                case "Latitude":
                    return this.Latitude;

                case "Longitude":
                    return this.Longitude;

                case "MunicipalityKey":
                    return this.MunicipalityKey;

                case "FederalStateName":
                    return this.FederalStateName;

                case "DistrictName":
                    return this.DistrictName;

                case "MunicipalityName":
                    return this.MunicipalityName;

                case "LandlineNo":
                    return this.LandlineNo;

                case "MobilePhoneNo":
                    return this.MobilePhoneNo;

                case "FaxNo":
                    return this.FaxNo;

                case "Email":
                    return this.Email;

                case "Url":
                    return this.Url;

                case "BrancheCode":
                    return this.BrancheCode;

                case "BrancheText":
                    return this.BrancheText;

                case "FoundationDate":
                    return this.FoundationDate;

                case "LegalForm":
                    return this.LegalForm;

                case "SalesTaxID":
                    return this.SalesTaxID;

                case "EmployeesClass":
                    return this.EmployeesClass;

                case "SalesClass":
                    return this.SalesClass;

                case "PersGender":
                    return this.PersGender;

                case "PersTitle":
                    return this.PersTitle;

                case "PersFirstname":
                    return this.PersFirstname;

                case "PersLastname":
                    return this.PersLastname;

                case "PersPositions":
                    return this.PersPositions;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Sets AdrID and DubCount from a duplicate lookup chosen by DubCheck. Mode 2 goes through
        /// the duplicates plugin, mode 3 builds an XPO LIKE query from the mappings flagged
        /// F_cobraDub, and mode 0 looks up the assembled DUPIDENT value through the same XPO
        /// query. Whenever no lookup decides, the result is AdrID 0 with "keine Dublette".
        /// </summary>
        public void FillDubCount(OSSettings osSettings, int DubCheck)
        {
            // The XPCollection query in modes 0 and 3 runs against this shared unit of work.
            UnitOfWork uw = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork;

            // In mode 0 this holds a single assembled string at index 0. In mode 3 it holds one
            // value per "?" in the criteria, in the same order.
            List<string> dupCheckValues = new List<string>();

            string dupCheckKriterium = "";
            string StreetLog = "";

            string val;

            // Mode 0 rebuilds the DUPIDENT value from its field definition's AutoValue, whose
            // parts are "FIELD,LENGTH" joined by '/'. Example: with "NAME,5/FIRSTNAME0,3/ZIP,2", a
            // NAME mapped from "Alpha Trading" and a ZIP from "12345", the steps give "\Alpha",
            // then "\Alpha\", then "\Alpha\\12".
            if (DubCheck == 0)
            {
                var fieldinfo = CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.IDatabaseSchema>().GetFieldByLogicalName("ADDRESSES", "DUPIDENT");

                char[] delimiter = new char[] { '/' };
                char[] delimiter2 = new char[] { ',' };

                String[] fields = fieldinfo.AutoValue.Split(delimiter);

                // A single equality condition, which the one assembled string at index 0 fills.
                dupCheckKriterium = "DUPIDENT = ?";

                for (int i = 0; i < fields.Length; i++)
                {
                    string[] fieldpart = fields[i].Split(delimiter2);

                    // Person-name parts add only their separator, which keeps the later segments
                    // in their positions.
                    if (fieldpart[0] == "FIRSTNAME0" || fieldpart[0] == "LASTNAME0")
                    {
                        if (dupCheckValues.Count == 0)
                        {
                            dupCheckValues.Add("\\");
                        }
                        else
                        {
                            dupCheckValues[0] = dupCheckValues[0] + "\\";
                        }
                        continue;
                    }

                    // The first mapping whose target equals the part's field name supplies the
                    // value; break stops any later mapping for the same field from adding a second
                    // segment.
                    foreach (OSImpMappingData mapping in osSettings.Mapping)
                    {
                        if (mapping.F_cobraLog != null)
                        {
                            if (fieldpart[0] == mapping.F_cobraLog)
                            {
                                PropertyInfo propOS = typeof(OSCompSimpleData).GetProperty(mapping.F_OSLog);
                                val = propOS.GetValue(this) == null ? "" : propOS.GetValue(this).ToString();

                                // The number after the comma is the segment's maximum length;
                                // longer values are cut to it. For example, length 5 turns "Alpha
                                // Trading" into "Alpha".
                                if (val.Length > Convert.ToInt32(fieldpart[1]))
                                {
                                    val = val.Substring(0, Convert.ToInt32(fieldpart[1]));
                                }

                                if (dupCheckValues.Count == 0)
                                {
                                    dupCheckValues.Add("\\" + val);
                                }
                                else
                                {
                                    dupCheckValues[0] = dupCheckValues[0] + "\\" + val;
                                }
                                break;
                            }
                        }
                    }
                }
            }
            else if (DubCheck == 3)
            {
                foreach (OSImpMappingData mapping in osSettings.Mapping)
                {
                    if (mapping.F_OSLog != null)
                    {
                        if (mapping.F_cobraDub == true)
                        {
                            PropertyInfo propOS = typeof(OSCompSimpleData).GetProperty(mapping.F_OSLog);
                            val = propOS.GetValue(this) == null ? "" : propOS.GetValue(this).ToString();
                            if (val != "")
                            {
                                // Remembers the street's target so that a house number mapped to
                                // the same field can extend the street value instead of adding a
                                // condition.
                                if (mapping.F_OSLog == "Street")
                                {
                                    StreetLog = mapping.F_cobraLog;
                                }

                                // Appends to the last value added, so it relies on the street
                                // being the entry added just before the house number. For example,
                                // "Hauptstr.%" becomes "Hauptstr.%5%".
                                if (mapping.F_OSLog == "HouseNo" && StreetLog == mapping.F_cobraLog)
                                {
                                    dupCheckValues[dupCheckValues.Count - 1] += val + "%";
                                    continue;
                                }

                                if (mapping.F_OSLog == "ID")
                                {
                                    dupCheckValues.Add(val);
                                    // Each condition ends with a space, so the next "AND " joins
                                    // directly.
                                    if (dupCheckKriterium != "") dupCheckKriterium += "AND ";
                                    dupCheckKriterium = dupCheckKriterium + mapping.F_cobraLog + " = ? ";
                                }
                                else
                                {
                                    dupCheckValues.Add(val + "%");
                                    if (dupCheckKriterium != "") dupCheckKriterium += "AND ";
                                    dupCheckKriterium = dupCheckKriterium + mapping.F_cobraLog + " LIKE ? ";
                                }
                            }
                        }
                    }
                }
            }

            // Mode 2 passes to the plugin one parameter per ADDRESSES field definition that a
            // mapping targets and that has a non-empty value.
            if (DubCheck == 2)
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                foreach (var k in dupConfig)
                {
                    if (k.Key == "ADDRESSES")
                    {

                        foreach (var l in k.Value)
                        {
                            foreach (OSImpMappingData mapping in osSettings.Mapping)
                            {
                                if (l.TableLogicalName == "ADDRESSES" && l.FieldLogicalName == mapping.F_cobraLog)
                                {
                                    PropertyInfo propOS = typeof(OSCompSimpleData).GetProperty(mapping.F_OSLog);
                                    val = propOS.GetValue(this) == null ? "" : propOS.GetValue(this).ToString();
                                    if (val != "")
                                    {
                                        // Dictionary.Add throws ArgumentException if two matching
                                        // mappings with values, or repeated definitions, produce
                                        // the same target key.
                                        parameters.Add(mapping.F_cobraLog, val);
                                    }
                                }
                            }
                        }
                    }
                }


                // Reading Result blocks until the plugin's task completes. The first entry's text
                // is parsed as the ID of the matched record.
                var result = this.dupPlugin.GetDuplicatesAsync(2, parameters);

                if (result.Result.Count > 0)
                {
                    this.AdrID = int.Parse(result.Result[0].ToString());
                    this.DubCount = "Dublette";
                }
                else
                {
                    this.AdrID = 0;
                    this.DubCount = "keine Dublette";
                }
                return;
            }
            else if (DubCheck == 3 || (DubCheck == 0 && dupCheckValues.Count > 0))
            {
                //For more informtion on filter criteria check https://docs.devexpress.com/XPO/2638/component-store/filter-sort-and-aggregate-data/criteria-language-syntax
                if (dupCheckKriterium != "")
                {
                    // Parse binds the values to the "?" placeholders by position, which is why the
                    // values and the conditions are built in lockstep.
                    var criteria = CriteriaOperator.Parse(dupCheckKriterium, dupCheckValues.ToArray());
                    // No sort order is given, so "first" is the first object in whatever order the
                    // collection loads them.
                    var firstDublCheck = new XPCollection<Address>(uw, criteria);

                    if (firstDublCheck.Count > 0)
                    {
                        this.AdrID = firstDublCheck[0].ID;
                        this.DubCount = "Dublette";
                    }
                    else
                    {
                        this.AdrID = 0;
                        this.DubCount = "keine Dublette";
                    }
                    return;
                }
            }

            // Reached for any other DubCheck value, for mode 0 with no collected value, and for
            // mode 3 with no flagged non-empty mapping.
            this.AdrID = 0;
            this.DubCount = "keine Dublette";
            return;
        }

        /// <summary>
        /// Checks only when both personal-data flags are on; otherwise it returns false and leaves
        /// AdrID untouched.
        /// </summary>
        public bool IsAddressBlackListed(OSSettings osSettings)
        {
            string StreetValue = "";

            string val;
            string StreetLog = "";
            bool isBlacklisted = false;


            if (CobraMain.CobraStatusInfo.PbdActive && CobraMain.CobraStatusInfo.PbdBlacklistActive)
            {
                Cobra.Common.PersonalData.Interfaces.IPersonalDataController PersonalDataController = CobraMain.Container.ResolveType<Cobra.Common.PersonalData.Interfaces.IPersonalDataController>();

                IEnumerable<string> blacklistfields = PersonalDataController.BlacklistController.BlackListFields;
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                // For each blacklist field, the first mapping that targets it with a non-empty
                // value supplies its parameter.
                foreach (String s in blacklistfields)
                {
                    foreach (OSImpMappingData mapping in osSettings.Mapping)
                    {
                        if (mapping.F_OSLog != null)
                        {
                            if (s == mapping.F_cobraLog)
                            {
                                PropertyInfo propOS = typeof(OSCompSimpleData).GetProperty(mapping.F_OSLog);
                                val = propOS.GetValue(this) == null ? "" : propOS.GetValue(this).ToString();
                                if (val != "")
                                {
                                    // No break follows the street, so the inner loop keeps going
                                    // to reach a house-number mapping with the same target. This
                                    // works only if the street mapping comes before the house
                                    // number.
                                    if (mapping.F_OSLog == "Street")
                                    {
                                        StreetLog = mapping.F_cobraLog;
                                        StreetValue = val;
                                    }
                                    else if (mapping.F_OSLog == "HouseNo" && StreetLog == mapping.F_cobraLog)
                                    {
                                        // For example, "Hauptstr." and "5" become "Hauptstr. 5".
                                        // The combined value is added once, after the loop.
                                        StreetValue = StreetValue + " " + val;
                                        break;
                                    }
                                    else
                                    {
                                        // A blacklist field listed twice would make this Add throw
                                        // on the duplicate key.
                                        parameters.Add(s, val);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // A street that matched no blacklist field leaves StreetValue empty, so no street
                // parameter is sent.
                if (StreetValue != "")
                {
                    parameters.Add(StreetLog, StreetValue);
                }

                isBlacklisted = PersonalDataController.BlacklistController.IsBlacklisted(parameters);
            }

            if (isBlacklisted == true)
            {
                // Because Import runs only on AdrID 0, -1 keeps a blacklisted row from being
                // imported.
                AdrID = -1;
            }

            return isBlacklisted;
        }

        public void Import(OSSettings osSettings, string Source, string Keyword)
        {
            UnitOfWork uw = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork;

            string StreetLog = "";

            // Rows matched as duplicates (positive AdrID) or marked as blacklisted (-1) are left
            // alone, and no IDs are recorded for them.
            if (this.AdrID == 0)
            {
                var company = new Address(uw) { AddressGuid = Guid.NewGuid() };
                company.Reload();

                this.CobraID = new List<int>();

                // The configured source field, if any, records the Source argument on the new
                // record.
                if (!string.IsNullOrEmpty(osSettings.SourceLogical))
                {
                    company.SetMemberValue(osSettings.SourceLogical, Source);
                }

                // Mapping order matters. The "Straße" entry must come before "Haus-Nr." so that
                // StreetLog already holds the street's target field when the house number is
                // written.
                foreach (OSImpMappingData mapping in osSettings.Mapping)
                {
                    if (mapping.F_OS == "Straße")
                    {
                        StreetLog = mapping.F_cobraLog;
                        company.SetMemberValue(mapping.F_cobraLog, this.Street);
                    }
                    else if (mapping.F_OS == "Haus-Nr.")
                    {
                        if (mapping.F_cobraLog == StreetLog)
                        {
                            // Street and house number share one field here, joined by a space, for
                            // example "Hauptstr. 5". This overwrites the plain street value
                            // written by the earlier entry.
                            company.SetMemberValue(mapping.F_cobraLog, this.Street + " " + this.HouseNo);
                        }
                        else
                        {
                            company.SetMemberValue(mapping.F_cobraLog, this.HouseNo);
                        }
                    }
                    else if (!string.IsNullOrEmpty(GetFieldByName(mapping.F_OSLog)) && mapping.F_OS != "Anrede" && mapping.F_OS != "Titel" && mapping.F_OS != "Vorname" && mapping.F_OS != "Nachname" && mapping.F_OS != "Position")
                    {
                        // A positive length limit cuts the text. For example, a limit of 5 turns
                        // "Alpha Trading" into "Alpha". This check runs before the date case, so a
                        // length-limited FoundationDate is stored as cut text, not as a date.
                        if (mapping.F_cobraLogLen > 0)
                        {
                            company.SetMemberValue(mapping.F_cobraLog, GetFieldByName(mapping.F_OSLog).Length > mapping.F_cobraLogLen ? GetFieldByName(mapping.F_OSLog).Substring(0, mapping.F_cobraLogLen) : GetFieldByName(mapping.F_OSLog));
                        }
                        else if (mapping.F_OSLog == "FoundationDate")
                        {
                            // DateTime.Parse uses the current culture and throws FormatException
                            // on text it cannot read.
                            company.SetMemberValue(mapping.F_cobraLog, DateTime.Parse(GetFieldByName(mapping.F_OSLog)));
                        }
                        else
                        {
                            company.SetMemberValue(mapping.F_cobraLog, GetFieldByName(mapping.F_OSLog));
                        }
                    }
                }

                // The company is committed first so that company.ID exists before it is used for
                // the keyword and as MAINID of the persons. A failed commit drops the company from
                // the unit of work, so no later commit stores it, and goes on to the caller, so no
                // person is created for a company that was not stored.
                try
                {
                    uw.CommitChanges();
                    this.CobraID.Add(company.ID);

                    if (!string.IsNullOrEmpty(Keyword))
                    {
                        Cobra.Common.Database.Interfaces.IKeywordManager keywordManager = CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.IKeywordManager>();

                        // Bind selects the record that the following AddKeyword call applies to,
                        // so the two calls must stay in this order.
                        keywordManager.Bind(company.ID);
                        keywordManager.AddKeyword(Keyword, Cobra.Common.Database.BusinessObjects.Data.AddressScope.CompanyLandline);
                    }
                }
                catch (Exception)
                {
                    uw.RollbackTransaction();
                    throw;
                }

                //If init person with company
                if (this.PersCount > 0 && osSettings.withPersons == true)
                {
                    // This change to the already committed company is stored by the first person's
                    // commit below.
                    company.SetMemberValue("MAINID", company.ID);

                    for (int i = 0; i < this.PersCount; i++)
                    {
                        // Set before the mapping loop so that both the "Position" entry and
                        // GetFieldByName("PersPositions") see the current person's position.
                        this.PersPositions = this.Person[i].Position;

                        var person = new Address(uw);
                        // MAINID ties the person to the company just committed, which is why the
                        // company's commit has to come first.
                        person.SetMemberValue("MAINID", company.ID);
                        person.SetMemberValue("MAINSUBMARK", "N");
                        person.AddressGuid = Guid.NewGuid();

                        if (!string.IsNullOrEmpty(osSettings.SourceLogical))
                        {
                            person.SetMemberValue(osSettings.SourceLogical, Source);
                        }

                        // The person gets the same mapped company fields as the company record,
                        // including the address. Only the five person entries come from Person[i]
                        // or PersPositions.
                        foreach (OSImpMappingData mapping in osSettings.Mapping)
                        {
                            if (mapping.F_OS == "Straße")
                            {
                                StreetLog = mapping.F_cobraLog;
                                person.SetMemberValue(mapping.F_cobraLog, this.Street);
                            }
                            else if (mapping.F_OS == "Haus-Nr.")
                            {
                                if (mapping.F_cobraLog == StreetLog)
                                {
                                    person.SetMemberValue(mapping.F_cobraLog, this.Street + " " + this.HouseNo);
                                }
                                else
                                {
                                    person.SetMemberValue(mapping.F_cobraLog, this.HouseNo);
                                }
                            }
                            else if (mapping.F_OS == "Anrede")
                            {
                                person.SetMemberValue(mapping.F_cobraLog, this.Person[i].Gender);
                            }
                            else if (mapping.F_OS == "Titel")
                            {
                                person.SetMemberValue(mapping.F_cobraLog, this.Person[i].Title);
                            }
                            else if (mapping.F_OS == "Vorname")
                            {
                                person.SetMemberValue(mapping.F_cobraLog, this.Person[i].Firstname);
                            }
                            else if (mapping.F_OS == "Nachname")
                            {
                                person.SetMemberValue(mapping.F_cobraLog, this.Person[i].Lastname);
                            }
                            else if (mapping.F_OS == "Position")
                            {
                                person.SetMemberValue(mapping.F_cobraLog, this.PersPositions);
                            }
                            else if (!string.IsNullOrEmpty(GetFieldByName(mapping.F_OSLog)))
                            {
                                if (mapping.F_cobraLogLen > 0)
                                {
                                    person.SetMemberValue(mapping.F_cobraLog, GetFieldByName(mapping.F_OSLog).Length > mapping.F_cobraLogLen ? GetFieldByName(mapping.F_OSLog).Substring(0, mapping.F_cobraLogLen) : GetFieldByName(mapping.F_OSLog));
                                }
                                else if (mapping.F_OSLog == "FoundationDate")
                                {
                                    person.SetMemberValue(mapping.F_cobraLog, DateTime.Parse(GetFieldByName(mapping.F_OSLog)));
                                }
                                else
                                {
                                    person.SetMemberValue(mapping.F_cobraLog, GetFieldByName(mapping.F_OSLog));
                                }
                            }
                        }

                        // Commits so that person.ID exists before it is recorded and used for the
                        // keyword. No handler wraps this, so a failure here propagates while the
                        // company and earlier persons stay stored.
                        uw.CommitChanges();

                        this.CobraID.Add(person.ID);

                        if (!string.IsNullOrEmpty(Keyword))
                        {
                            Cobra.Common.Database.Interfaces.IKeywordManager keywordManager = CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.IKeywordManager>();

                            keywordManager.Bind(person.ID);
                            keywordManager.AddKeyword(Keyword, Cobra.Common.Database.BusinessObjects.Data.AddressScope.CompanyLandline);
                        }

                        // Commits again after the keyword step, so each person is fully written
                        // before the next one is built.
                        uw.CommitChanges();
                    }
                }
            }
        }
    }
}
