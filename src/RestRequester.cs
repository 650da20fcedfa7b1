/*
 * Downloads points page by page from the /v1/points endpoint and parses a points JSON text,
 * passing each item to a JsonParser and then calling its InsertIntoDB. CallApi drives
 * CreateRequest, which stores the last HTTP response in a field that CallApi reads next, so the
 * two must run in that order on one instance. Both entry points reset IloscPobranych and Blad,
 * then set them to the value InsertIntoDB returns or to the exception text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

namespace PELSANIA.RALSAVEL.Paczki.Core
{
    internal class RestRequester
    {
        private int page;
        private int limit;
        private string url = "https://api-shipx-pl.easypack24.net";
        private int perPage;
        private RestClient client;
        private IRestResponse response;
        private JsonParser jp;
        private JsonParser jpApaczka;
        private string connection;

        public bool TrybTestowy { get; set; }
        public int IloscPobranych { get; set; }
        public string Blad { get; set; }

        public RestRequester(int perPage, string connection)
        {
            this.perPage = perPage;
            this.page = 1;
            this.limit = 1;
            this.connection = connection;
            // Both parsers receive TrybTestowy as it stands while the constructor runs, which is
            // false. Setting the property later changes only the URL that CreateRequest picks.
            this.jp = new JsonParser(connection, TrybTestowy);
            this.jpApaczka = new JsonParser(connection, TrybTestowy);
        }

        /// <summary>
        /// Rebuilds the client on every call, so changes to TrybTestowy or the ShipXUrl setting
        /// take effect, then requests the current page with perPage items.
        /// </summary>
        private void CreateRequest()
        {
            if (!TrybTestowy)
            {
                url = "https://api-shipx-pl.easypack24.net";
            }
            else
            {
                url = "https://sandbox-api-shipx-pl.easypack24.net";
            }
            // The host's appSettings key ShipXUrl, when set, points the requests elsewhere.
            url = ConfigurationManager.AppSettings["ShipXUrl"] ?? url;

            client = new RestClient(url);

            var request = new RestRequest("/v1/points", Method.GET);
            request.AddParameter("page", page);
            request.AddParameter("per_page", perPage);

            request.AddHeader("Content-Type", "application/json");

            response = client.Execute(request);
        }

        /// <summary>
        /// Fetches every page of /v1/points. limit starts at 1 and is then replaced by total_pages,
        /// so the loop always runs once. Example: with total_pages = 3, pages 1, 2 and 3 are
        /// fetched. Each call starts again from page 1.
        /// </summary>
        public void CallApi()
        {
            this.page = 1;
            this.limit = 1;
            this.IloscPobranych = 0;
            this.Blad = "";

            try
            {
                while (page <= limit)
                {
                    this.CreateRequest();

                    // A body that is not JSON, or one without total_pages or items, throws here or
                    // just below and leaves the loop through the catch.
                    var res = JObject.Parse(response.Content);

                    limit = (int)res["total_pages"];
                    page = page + 1;

                    foreach (var item in res["items"].Children().ToList())
                    {
                        jp.AddRow(item.ToString());
                    }
                }

                // InsertIntoDB is reached only after every page has been parsed; a failure on any
                // page skips it.
                this.IloscPobranych = jp.InsertIntoDB(false, "SHIPX");
            }
            catch(Exception ex)
            {
                MessageBox.Show("CallApi błąd - " + ex.Message);
                this.Blad = ex.ToString();
            }
        }

        public void PunktyApaczka(string punkty)
        {
            this.IloscPobranych = 0;
            this.Blad = "";

            if (string.IsNullOrEmpty(punkty))
                return;
            
            try
            {

                // Expected shape: "response" holds at least one property, the value of its first
                // property holds the entries, and each entry's first token is deserialized as a
                // PointData.
                var res = JObject.Parse(punkty);
                var root = res["response"].Children().ToList()[0];
                var p = root.Children().ToList()[0];
                foreach (var item in p.Children().ToList())
                {
                    jpApaczka.AddRowApaczka(JsonConvert.DeserializeObject<PointData>(item.First.ToString()));
                }

                this.IloscPobranych = jpApaczka.InsertIntoDB(true, "APACZKA");
            }
            catch (Exception ex)
            {
                MessageBox.Show("CallApi błąd - " + ex.Message);
                this.Blad = ex.ToString();
            }
        }

    }
}
