/*
 * Looks up QLD council, land parcel, postcode and coordinates by querying ArcGIS REST map layers
 * over HTTP. Each lookup builds a query URL, issues a GET with the shared client, parses the JSON
 * and reads only the attributes of the first returned feature. An HTTP error status throws from
 * EnsureSuccessStatusCode, while an empty result or missing attribute comes back as a Fail result
 * with a message, so callers must handle both. Address search tries an exact parsed match first
 * and otherwise falls back to a contains search.
 */
#nullable disable
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LittleHelper.Scripts
{
    public sealed class QLDGlobeHandler
    {
        // QLD Spatial web services (public ArcGIS REST endpoints)
        // Base: https://spatial-gis.information.qld.gov.au/arcgis/rest/services
        private const string LgaQueryUrl =
            "https://spatial-gis.information.qld.gov.au/arcgis/rest/services/Boundaries/AdministrativeBoundaries/MapServer/1/query";

        private const string ParcelQueryUrl =
            "https://spatial-gis.information.qld.gov.au/arcgis/rest/services/PlanningCadastre/LandParcelPropertyFramework/MapServer/4/query";

        /// <summary>
        /// Address layer, queried by an attribute where clause rather than by geometry.
        /// </summary>
        private const string AddressQueryUrl =
            "https://spatial-gis.information.qld.gov.au/arcgis/rest/services/PlanningCadastre/LandParcelPropertyFramework/MapServer/0/query";
        /// <summary>
        /// Postcode boundary layer whose pc_pid attribute carries the postcode text.
        /// </summary>
        private const string PostcodeQueryUrl =
        "https://spatial-gis.information.qld.gov.au/arcgis/rest/services/Boundaries/AdministrativeBoundaries/MapServer/3/query";

        /// <summary>
        /// Shared by every lookup and never disposed here; a caller-supplied client keeps its own
        /// timeout and lifetime.
        /// </summary>
        private readonly HttpClient _http;

        public QLDGlobeHandler(HttpClient httpClient = null)
        {
            // Without a supplied client, requests give up after 15 seconds, which surfaces as an
            // exception from the awaited GetAsync.
            _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        /// <summary>
        /// Finds the council area containing the point. Returns Ok with the lga name and code from
        /// the first intersecting feature, or Fail if none intersects or the name is blank; HTTP
        /// errors throw instead.
        /// </summary>
        public async Task<CouncilResult> GetCouncilFromPointAsync(double lat, double lon)
        {
            // ArcGIS REST query: point in council boundary
            // geometry=lon,lat &inSR=4326 => WGS84
            var url =
                $"{CloudEndpoints.Url(LgaQueryUrl)}?geometry={lon.ToString(CultureInfo.InvariantCulture)}," +
                $"{lat.ToString(CultureInfo.InvariantCulture)}" +
                $"&geometryType=esriGeometryPoint&inSR=4326&spatialRel=esriSpatialRelIntersects" +
                $"&outFields=lga,lga_code&returnGeometry=false&f=json";

            // The coordinates above are formatted with the invariant culture so a comma decimal
            // separator in the user's locale cannot break the geometry=lon,lat pair.
            using var resp = await _http.GetAsync(url).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            // A response without a features array is treated the same as no match.
            if (!doc.RootElement.TryGetProperty("features", out var features) ||
                features.GetArrayLength() == 0)
            {
                return CouncilResult.Fail("No council boundary found for this location.");
            }

            // Only the first feature is used; any further matches are ignored.
            var attrs = features[0].GetProperty("attributes");

            string lga = attrs.TryGetProperty("lga", out var lgaEl) ? lgaEl.GetString() : null;
            // ToString rather than GetString, so the code is read whether the layer sends it as a
            // number or as text; GetString would throw on a number.
            string code = attrs.TryGetProperty("lga_code", out var codeEl) ? codeEl.ToString() : null;

            if (string.IsNullOrWhiteSpace(lga))
                return CouncilResult.Fail("Council lookup returned no LGA name.");

            return CouncilResult.Ok(lga, code);
        }

        /// <summary>
        /// Finds the land parcel under the point and returns its lot/plan identifier, plus the
        /// separate lot and plan when the layer has them.
        /// </summary>
        public async Task<LotPlanResult> GetLotPlanFromPointAsync(double lat, double lon)
        {
            var url =
                $"{CloudEndpoints.Url(ParcelQueryUrl)}?geometry={lon.ToString(CultureInfo.InvariantCulture)}," +
                $"{lat.ToString(CultureInfo.InvariantCulture)}" +
                $"&geometryType=esriGeometryPoint&inSR=4326&spatialRel=esriSpatialRelIntersects" +
                $"&outFields=lot,plan,lotplan&returnGeometry=false&f=json";

            using var resp = await _http.GetAsync(url).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("features", out var features) ||
                features.GetArrayLength() == 0)
            {
                return LotPlanResult.Fail("No cadastral parcel found at this point.");
            }

            var attrs = features[0].GetProperty("attributes");

            // These fields exist in the SPF parcel layer as text attributes.
            string lot = attrs.TryGetProperty("lot", out var lotEl) ? lotEl.GetString() : null;
            string plan = attrs.TryGetProperty("plan", out var planEl) ? planEl.GetString() : null;
            // GetString returns null for a JSON null, so absent and null attributes both fall
            // through to the rebuild below.
            string lotPlanFromLayer = attrs.TryGetProperty("lotplan", out var lpEl) ? lpEl.GetString() : null;

            // Prefer lotplan if present, otherwise build it.
            string lotPlan = !string.IsNullOrWhiteSpace(lotPlanFromLayer)
                ? lotPlanFromLayer
                : (string.IsNullOrWhiteSpace(lot) || string.IsNullOrWhiteSpace(plan)) ? null : $"{lot}/{plan}";

            // Blank only when there is no lotplan and lot or plan is missing; lot "21" and plan
            // "SP12345" with no lotplan give "21/SP12345".
            if (string.IsNullOrWhiteSpace(lotPlan))
                return LotPlanResult.Fail("Parcel lookup returned no lot/plan.");

            return LotPlanResult.Ok(lotPlan, lot, plan);
        }
        /// <summary>
        /// Geocodes a typed address to latitude and longitude, also returning the lot/plan and the
        /// layer's own address text for the first match. Blank input fails without any request.
        /// </summary>
        public async Task<AddressLookupResult> GetCoordinatesFromAddressAsync(string inputAddress)
        {
            if (string.IsNullOrWhiteSpace(inputAddress))
                return AddressLookupResult.Fail("Address is empty.");

            // Try to parse into parts (simple heuristic). If parsing fails, just do a contains search on UPPER(address).
            var parsed = TryParseSimpleQldAddress(inputAddress);

            string where;
            // Parsed input gives an exact predicate; "12 Smith St, Brisbane City, QLD 4000" yields
            // street_number '12', street_name 'SMITH', street_type 'STREET' and locality 'BRISBANE
            // CITY'.
            if (parsed != null)
            {
                // Build robust exact predicate from parsed pieces
                // Using exact matches is fast and avoids overly broad matches.
                where =
                    $"state = 'QLD' " +
                    $"AND street_number = '{EscapeSql(parsed.Number)}' " +
                    $"AND UPPER(street_name) = '{EscapeSql(parsed.StreetNameUpper)}' " +
                    $"AND UPPER(street_type) = '{EscapeSql(parsed.StreetTypeUpper)}' " +
                    $"AND UPPER(locality) = '{EscapeSql(parsed.LocalityUpper)}'";
            }
            else
            {
                // Fallback: contains search on full formatted string
                // Normalise a bit: uppercase and single spaces.
                var norm = NormalizeForLike(inputAddress);
                where = $"UPPER(address) LIKE '%{EscapeSql(norm)}%'";
            }

            // The where clause is percent-encoded as one query value; at most five rows come back,
            // but only the first is read.
            var url =
        CloudEndpoints.Url(AddressQueryUrl) +
        "?where=" + Uri.EscapeDataString(where) +
        "&outFields=latitude,longitude,lotplan,address" +
        "&returnGeometry=false&resultRecordCount=5&f=json";

            using var resp = await _http.GetAsync(url).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("features", out var features) || features.GetArrayLength() == 0)
                return AddressLookupResult.Fail("No address match found in QLD address layer.");

            var f0 = features[0];
            var attrs = f0.GetProperty("attributes");

            // latitude / longitude should come straight from the layer
            if (!attrs.TryGetProperty("latitude", out var latEl) ||
                !attrs.TryGetProperty("longitude", out var lonEl))
            {
                return AddressLookupResult.Fail("Matched address returned no coordinates.");
            }

            // GetDouble throws if either attribute is JSON null or text rather than a number, so
            // such a match ends in an exception, not a Fail result.
            double lat = latEl.GetDouble();
            double lon = lonEl.GetDouble();

            string lotPlan = attrs.TryGetProperty("lotplan", out var lp) ? lp.GetString() : null;
            string matched = attrs.TryGetProperty("address", out var a) ? a.GetString() : null;

            return AddressLookupResult.Ok(lat, lon, lotPlan, matched);
        }
        /// <summary>
        /// Finds the postcode area containing the point and pulls the four-digit postcode out of
        /// its pc_pid text.
        /// </summary>
        public async Task<PostcodeResult> GetPostcodeFromPointAsync(double lat, double lon)
        {
            var url =
                $"{CloudEndpoints.Url(PostcodeQueryUrl)}?geometry={lon.ToString(CultureInfo.InvariantCulture)}," +
                $"{lat.ToString(CultureInfo.InvariantCulture)}" +
                $"&geometryType=esriGeometryPoint&inSR=4326&spatialRel=esriSpatialRelIntersects" +
                $"&outFields=pc_pid&returnGeometry=false&f=json";

            using var resp = await _http.GetAsync(url).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("features", out var features) || features.GetArrayLength() == 0)
                return PostcodeResult.Fail("No postcode boundary found for this location.");

            var attrs = features[0].GetProperty("attributes");
            string pcPid = attrs.TryGetProperty("pc_pid", out var pidEl) ? pidEl.GetString() : null;

            if (string.IsNullOrWhiteSpace(pcPid))
                return PostcodeResult.Fail("Postcode lookup returned no pc_pid.");

            // Takes the first run of four digits, so "4000 Brisbane" gives "4000"; text with no
            // such run fails with the raw value in the message.
            var m = System.Text.RegularExpressions.Regex.Match(pcPid, @"(\d{4})");
            if (!m.Success)
                return PostcodeResult.Fail($"Unexpected pc_pid format: {pcPid}");

            return PostcodeResult.Ok(m.Groups[1].Value, pcPid);
        }
        /// <summary>
        /// Outcome of a postcode lookup, read-only to callers; the private constructor forces use
        /// of Ok or Fail, and on failure only Error is set.
        /// </summary>
        public sealed class PostcodeResult
        {
            public bool Success { get; private set; }
            public string Postcode { get; private set; }   // "4000"
            public string PcPid { get; private set; }       // "4000 Brisbane" (raw)
            public string Error { get; private set; }

            private PostcodeResult() { }

            public static PostcodeResult Ok(string postcode, string pcPid) =>
                new PostcodeResult { Success = true, Postcode = postcode, PcPid = pcPid };

            public static PostcodeResult Fail(string error) =>
                new PostcodeResult { Success = false, Error = error };
        }
        /// <summary>
        /// Parses "lat, lon" text in the invariant culture: "-27.47, 153.02" gives lat -27.47 and
        /// lon 153.02, and anything after a second comma is ignored. On false, lat may still hold a
        /// parsed value when only lon failed.
        /// </summary>
        public static bool TryParseLatLon(string input, out double lat, out double lon)
        {
            lat = lon = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            var parts = input.Split(',');
            if (parts.Length < 2) return false;

            return double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lon);
        }

        /// <summary>
        /// Outcome of a council lookup; check Success before reading Council, and CouncilCode may
        /// be null even on success.
        /// </summary>
        public sealed class CouncilResult
        {
            public bool Success { get; private set; }
            public string Council { get; private set; }
            public string CouncilCode { get; private set; }
            public string Error { get; private set; }

            private CouncilResult() { }

            public static CouncilResult Ok(string council, string code) =>
                new CouncilResult { Success = true, Council = council, CouncilCode = code, Error = null };

            public static CouncilResult Fail(string error) =>
                new CouncilResult { Success = false, Council = null, CouncilCode = null, Error = error };
        }

        /// <summary>
        /// Outcome of a parcel lookup; on success LotPlan is set, while Lot and Plan may be null
        /// when the layer supplied only lotplan.
        /// </summary>
        public sealed class LotPlanResult
        {
            public bool Success { get; private set; }

            // "21SP12345"
            public string LotPlan { get; private set; }

            // "21"
            public string Lot { get; private set; }

            // "SP12345"
            public string Plan { get; private set; }

            public string Error { get; private set; }

            private LotPlanResult() { }

            public static LotPlanResult Ok(string lotPlan, string lot, string plan) =>
                new LotPlanResult { Success = true, LotPlan = lotPlan, Lot = lot, Plan = plan, Error = null };

            public static LotPlanResult Fail(string error) =>
                new LotPlanResult { Success = false, LotPlan = null, Lot = null, Plan = null, Error = error };
        }

        /// <summary>
        /// Doubles single quotes so a quote in the input stays inside the string literal of the
        /// where clause, e.g. it's becomes it''s; null becomes empty.
        /// </summary>
        private static string EscapeSql(string s) => (s ?? "").Replace("'", "''");
        /// <summary>
        /// Prepares free text for the LIKE fallback: "12 Smith St., Brisbane" becomes "12 SMITH ST
        /// BRISBANE". The column is compared through UPPER, so upper-casing here makes the match
        /// case-insensitive.
        /// </summary>
        private static string NormalizeForLike(string s)
        {
            s = (s ?? "").Trim().ToUpperInvariant();
            s = Regex.Replace(s, @"[,\.\-]", " ");     // commas/dots/dashes → spaces
            s = Regex.Replace(s, @"\s+", " ");         // collapse spaces
            return s;
        }

        // Expect format like:
        // "<number> <street name> <street type>, <locality>, QLD <postcode>"
        // Extracts (number, street name, street type, locality)
        private static ParsedAddress TryParseSimpleQldAddress(string input)
        {
            var s = (input ?? "").Trim();

            // number + street name + street type + locality + state + postcode
            // We allow either "RD" or "ROAD", "CT" or "COURT", etc.
            var m = Regex.Match(
                s,
                @"^\s*(\d+[A-Z]?)\s+(.+?)\s+(STREET|ST|ROAD|RD|COURT|CT|AVENUE|AVE|DRIVE|DR|CRESCENT|CRES|PLACE|PL|TERRACE|TCE)\s*,\s*([^,]+)\s*,\s*QLD\b",
                RegexOptions.IgnoreCase);

            // Null for anything not matching, such as a street type outside the list or no commas
            // around the locality, which sends the caller to the LIKE fallback.
            if (!m.Success) return null;

            // Kept as typed, so a letter suffix such as 12a stays lower-case in the exact
            // street_number comparison.
            var number = m.Groups[1].Value.Trim();
            var streetName = m.Groups[2].Value.Trim().ToUpperInvariant();
            // Abbreviations are expanded so ST and STREET both query street_type 'STREET'.
            var streetType = ExpandStreetType(m.Groups[3].Value.Trim()).ToUpperInvariant(); // normalise to ROAD/COURT/etc
            var locality = m.Groups[4].Value.Trim().ToUpperInvariant();

            return new ParsedAddress
            {
                Number = number,
                StreetNameUpper = streetName,
                StreetTypeUpper = streetType,
                LocalityUpper = locality
            };
        }

        /// <summary>
        /// Plain holder for the parsed parts; every field except Number is upper-cased.
        /// </summary>
        private sealed class ParsedAddress
        {
            public string Number;
            public string StreetNameUpper;
            public string StreetTypeUpper;
            public string LocalityUpper;
        }

        /// <summary>
        /// Unknown or already full words come back as given; the caller upper-cases the result.
        /// </summary>
        private static string ExpandStreetType(string t)
        {
            // Map common abbreviations to the string stored in the layer.
            switch ((t ?? "").Trim().ToUpperInvariant())
            {
                case "ST": return "STREET";
                case "RD": return "ROAD";
                case "CT": return "COURT";
                case "AVE": return "AVENUE";
                case "DR": return "DRIVE";
                case "CRES": return "CRESCENT";
                case "PL": return "PLACE";
                case "TCE": return "TERRACE";
                default: return t; // already a full word
            }
        }

        /// <summary>
        /// Outcome of an address lookup; on failure Latitude and Longitude stay 0, so check Success
        /// before using them.
        /// </summary>
        public sealed class AddressLookupResult
        {
            public bool Success { get; private set; }
            public double Latitude { get; private set; }
            public double Longitude { get; private set; }
            public string LotPlan { get; private set; }
            public string MatchedAddress { get; private set; }
            public string Error { get; private set; }

            private AddressLookupResult() { }

            public static AddressLookupResult Ok(double lat, double lon, string lotPlan, string matchedAddress) =>
                new AddressLookupResult
                {
                    Success = true,
                    Latitude = lat,
                    Longitude = lon,
                    LotPlan = lotPlan,
                    MatchedAddress = matchedAddress,
                    Error = null
                };

            public static AddressLookupResult Fail(string error) =>
                new AddressLookupResult
                {
                    Success = false,
                    LotPlan = null,
                    MatchedAddress = null,
                    Error = error
                };
        }
    }
}
