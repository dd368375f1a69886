using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cobra.Common;
using Cobra.Common.ParkedQueries.Interfaces;
using Cobra.Common.PersonalData.Interfaces;
using evbeTia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static evbeTia.FormOSDataImport;

namespace OSUtilityLibraries
{
    /// <summary>
    /// The plug-in's state (hosts, licence, tokens) and its calls to the company-data service. The
    /// service answers JSON under ApiHost/api and takes ApiToken as a bearer token.
    /// </summary>
    public class OptiServerLib
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public string HttpHost { get; set; }
        public string ApiHost { get; set; }
        public string WSHost { get; set; }
        public string LicDat { get; set; }
        public string LogDat { get; set; }
        public int CobraVersion { get; set; }
        public string CompanyKey { get; set; } = "";
        public string ApiToken { get; set; } = "";
        public string ClientKey { get; set; } = "";
        public string AppToken { get; set; } = "";
        public string LicType { get; set; } = "";
        /// <summary>The address field that holds the service's company ID.</summary>
        public string CobraOSID { get; set; } = "";

        /// <summary>
        /// Sends a request to the service; null when it cannot be reached. The response is the
        /// caller's to dispose.
        /// </summary>
        HttpResponseMessage Send(HttpMethod method, string path, object body = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, ApiHost + "/api" + path);
            if (!String.IsNullOrEmpty(ApiToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiToken);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            try
            {
                return Task.Run(() => client.SendAsync(request)).Result;
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        /// <summary>The answer read as T; default when the service refuses or cannot be reached.</summary>
        T Get<T>(string path)
        {
            using (HttpResponseMessage response = Send(HttpMethod.Get, path))
            {
                if (response == null || !response.IsSuccessStatusCode)
                    return default(T);
                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result);
            }
        }

        public JWTInfo GetJWTInfo(string payloadJson)
        {
            return JsonConvert.DeserializeObject<JWTInfo>(payloadJson);
        }

        /// <summary>The user the stored token belongs to; null without a token or when it is refused.</summary>
        public UserInfo GetUserInfo()
        {
            if (String.IsNullOrEmpty(ApiToken))
                return null;
            return Get<UserInfo>("/user");
        }

        /// <summary>
        /// A fresh application token for the portal's login page: the company key, this session's
        /// client key and a nonce, as Base64url JSON.
        /// </summary>
        public string GenerateToken()
        {
            if (String.IsNullOrEmpty(ClientKey))
                ClientKey = Guid.NewGuid().ToString("N");
            string json = JsonConvert.SerializeObject(new { exb = CompanyKey, client = ClientKey, jti = Guid.NewGuid().ToString("N") });
            AppToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return AppToken;
        }

        /// <summary>A one-time password for the personalised user's sign-in on the portal.</summary>
        public string GetOTP()
        {
            JObject answer = Get<JObject>("/otp");
            return answer == null ? "" : (string)answer["otp"];
        }

        /// <summary>Tells the user when the service offers a newer version of the plug-in.</summary>
        public void OptiUpdateCheck()
        {
            JObject answer = Get<JObject>("/version");
            Version current = Assembly.GetExecutingAssembly().GetName().Version;
            Version offered;
            if (answer != null && Version.TryParse((string)answer["version"], out offered) && offered > current)
                MessageBox.Show("Eine neue Version " + offered + " von OptiServer - Firmendaten für cobra ist verfügbar (installiert: " + current + ").",
                    "OptiServer - Firmendaten für cobra - Update", MessageBoxButtons.OK, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1, 0, DialogParts.HelpFile, HelpConstants.UpdateCheck);
        }

        public List<OSExports> GetExports()
        {
            return Get<List<OSExports>>("/exports") ?? new List<OSExports>();
        }

        public List<OSCompData> GetCompData(string exportId)
        {
            return Get<List<OSCompData>>("/exports/" + Uri.EscapeDataString(exportId) + "/companies") ?? new List<OSCompData>();
        }

        public int GetAnzBlacklist()
        {
            return CobraMain.Container.ResolveType<IPersonalDataController>().BlacklistController.BlackListEntries.Count;
        }

        /// <summary>
        /// Sends the addresses of the current query ("Eigen") or the blacklist ("Sperr") as a named
        /// list, read from the fields the import settings map the service's fields onto. Returns 1
        /// when the name is taken and 0 when the list is stored.
        /// </summary>
        public int SetUpload(string name, OSSettings settings, string type)
        {
            Dictionary<string, string> field = settings.Mapping.Where(m => !String.IsNullOrEmpty(m.F_cobraLog))
                .GroupBy(m => m.F_OSLog).ToDictionary(g => g.Key, g => g.First().F_cobraLog);
            List<Dictionary<string, object>> rows;
            if (type == "Sperr")
                rows = CobraMain.Container.ResolveType<IPersonalDataController>().BlacklistController.BlackListEntries.ToList();
            else
            {
                string[] columns = field.Values.Distinct().ToArray();
                string table = CobraMain.Container.ResolveType<IQueryInfo>().QueryTableName;
                rows = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.ExecuteQuery("SELECT " + string.Join(", ", columns.Select(c => "[" + c + "]"))
                    + " FROM ADDRESSES WHERE ID IN (SELECT ID FROM [" + table + "])").ResultSet[0].Rows
                    .Select(r => columns.Select((c, i) => new { c, v = r.Values[i] }).ToDictionary(x => x.c, x => x.v)).ToList();
            }
            Func<Dictionary<string, object>, string, string> value = (row, osField) =>
                field.ContainsKey(osField) && row.ContainsKey(field[osField]) ? Convert.ToString(row[field[osField]]) : "";
            bool houseNoInStreet = field.ContainsKey("HouseNo") && field.ContainsKey("Street") && field["HouseNo"] == field["Street"];
            List<OSUploadData> data = rows.Select(r => new OSUploadData
            {
                optiCompanyId = value(r, "ID"),
                companyName = field.ContainsKey("CompanyName1") ? value(r, "CompanyName1") : value(r, "CompanyNameFull"),
                postalCode = value(r, "ZipCode"),
                place = value(r, "City"),
                street = value(r, "Street"),
                houseNumber = houseNoInStreet ? "" : value(r, "HouseNo")
            }).ToList();
            using (HttpResponseMessage response = Send(HttpMethod.Post, "/lists", new { name, type, data }))
            {
                if (response != null && response.StatusCode == HttpStatusCode.Conflict)
                    return 1;
                if (response == null || !response.IsSuccessStatusCode)
                    throw new InvalidOperationException("Der OptiServer hat die Liste nicht angenommen (" + (response == null ? "nicht erreichbar" : response.StatusCode.ToString()) + ").");
                return 0;
            }
        }

        /// <summary>The service's block list in the columns of dbo.OptiServerChangeTemp.</summary>
        public DataTable GetBlock()
        {
            DataTable table = new DataTable();
            table.Columns.Add("osc_osid", typeof(int));
            table.Columns.Add("osc_change", typeof(string));
            table.Columns.Add("osc_check", typeof(int));
            table.Columns.Add("osc_create_date", typeof(DateTime));
            foreach (OSBlock block in Get<List<OSBlock>>("/blocks") ?? new List<OSBlock>())
            {
                block.Check = 0;
                block.CreateDate = DateTime.Today;
                table.Rows.Add(int.Parse(block.ID), block.ChangeType, block.Check, block.CreateDate);
            }
            return table;
        }

        /// <summary>CobraOSID becomes the address field the saved import settings map the service's ID onto.</summary>
        public void SetCobraOSIDMapping()
        {
            CobraOSID = OSSettings.Load().Mapping.Where(m => m.F_OSLog == "ID").Select(m => m.F_cobraLog).FirstOrDefault() ?? "";
        }
    }
}
