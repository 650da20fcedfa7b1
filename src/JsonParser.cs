/*
 * Gathers pickup points in memory, keyed by carrier and point id, and rewrites their rows in
 * auk_paczkomaty. AddRow maps one ShipX point object onto PointData, while AddRowApaczka takes a
 * ready PointData, and both land in the same dictionary, where a repeated key replaces the earlier
 * point. InsertIntoDB deletes the stored rows of each carrier in the batch, inserts the whole
 * batch and then empties the dictionary, so points must be added before the write.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PELSANIA.RALSAVEL.Paczki.Core
{
    /// <summary>
    /// Collects pickup points and writes them to auk_paczkomaty. Each point is kept once, by
    /// carrier and point id; InsertIntoDB writes what was collected since the last write.
    /// </summary>
    internal class JsonParser
    {
        private readonly string connection;
        /// <summary>
        /// Keyed by Supplier + "|" + Id; a null Supplier concatenates as empty, so a point from
        /// AddRow is keyed as "|" followed by its name.
        /// </summary>
        private readonly Dictionary<string, PointData> punkty = new Dictionary<string, PointData>();

        public JsonParser(string connection, bool trybTestowy)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Takes one point of the ShipX /v1/points list.
        /// </summary>
        public void AddRow(string json)
        {
            JObject o = JObject.Parse(json);
            // Supplier is left null here, and Id and Name both take "name". Street joins street
            // and building number and trims, so "Main" with no number gives "Main" and two missing
            // values give "".
            AddRowApaczka(new PointData
            {
                Id = (string)o["name"],
                Name = (string)o["name"],
                Street = ((string)o.SelectToken("address_details.street") + " " + (string)o.SelectToken("address_details.building_number")).Trim(),
                PostalCode = (string)o.SelectToken("address_details.post_code"),
                City = (string)o.SelectToken("address_details.city"),
                Latitude = (string)o.SelectToken("location.latitude"),
                Longitude = (string)o.SelectToken("location.longitude"),
                Description = (string)o["location_description"]
            });
        }

        public void AddRowApaczka(PointData punkt)
        {
            // A second point with the same carrier and id overwrites the first, so each point is
            // written once.
            punkty[punkt.Supplier + "|" + punkt.Id] = punkt;
        }

        /// <summary>
        /// Replaces the stored points of kodOperatora with the collected ones: with wgPrzewoznika
        /// only the carriers present in this batch are replaced, otherwise the carrier is
        /// kodOperatora itself. Returns how many points were written.
        /// </summary>
        public int InsertIntoDB(bool wgPrzewoznika, string kodOperatora)
        {
            int zapisane = 0;
            // Picks the przewoznik column: the point's own Supplier when wgPrzewoznika is set,
            // else kodOperatora; null becomes "" so a delete and its inserts use the same value.
            Func<PointData, string> przewoznikPunktu = p => (wgPrzewoznika ? p.Supplier : kodOperatora) ?? "";
            using (SqlConnection cn = new SqlConnection(connection))
            {
                cn.Open();
                // Each carrier's rows go before any insert, so rerunning a batch leaves one copy
                // of each point. With an empty batch nothing is deleted and 0 is returned.
                foreach (string przewoznik in punkty.Values.Select(przewoznikPunktu).Distinct())
                {
                    using (SqlCommand cmd = new SqlCommand("delete from auk_paczkomaty where kod_operatora = @kod_operatora and przewoznik = @przewoznik", cn))
                    {
                        cmd.Parameters.AddWithValue("@kod_operatora", kodOperatora);
                        cmd.Parameters.AddWithValue("@przewoznik", przewoznik);
                        cmd.ExecuteNonQuery();
                    }
                }

                foreach (PointData p in punkty.Values)
                {
                    using (SqlCommand cmd = new SqlCommand("insert into auk_paczkomaty (kod_operatora, przewoznik, kod_punktu, nazwa, ulica, kod_pocztowy, miasto, szerokosc, dlugosc, opis) " +
                        "values (@kod_operatora, @przewoznik, @kod_punktu, @nazwa, @ulica, @kod_pocztowy, @miasto, @szerokosc, @dlugosc, @opis)", cn))
                    {
                        cmd.Parameters.AddWithValue("@kod_operatora", kodOperatora);
                        cmd.Parameters.AddWithValue("@przewoznik", przewoznikPunktu(p));
                        // Null fields are written as empty strings.
                        cmd.Parameters.AddWithValue("@kod_punktu", p.Id ?? "");
                        cmd.Parameters.AddWithValue("@nazwa", p.Name ?? "");
                        cmd.Parameters.AddWithValue("@ulica", p.Street ?? "");
                        cmd.Parameters.AddWithValue("@kod_pocztowy", p.PostalCode ?? "");
                        cmd.Parameters.AddWithValue("@miasto", p.City ?? "");
                        cmd.Parameters.AddWithValue("@szerokosc", p.Latitude ?? "");
                        cmd.Parameters.AddWithValue("@dlugosc", p.Longitude ?? "");
                        cmd.Parameters.AddWithValue("@opis", p.Description ?? "");
                        // ExecuteNonQuery gives the rows affected, 1 per insert, so zapisane
                        // counts the points written.
                        zapisane += cmd.ExecuteNonQuery();
                    }
                }
            }
            // Reached only when every command succeeded; an exception leaves the collected points
            // in place.
            punkty.Clear();
            return zapisane;
        }
    }
}
