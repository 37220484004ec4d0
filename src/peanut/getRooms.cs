/*
 * Downloads room data from the reflector host in information.ipaddress and publishes it through
 * static properties whose change events other code can subscribe to. loadRoomNames publishes only
 * a plain name list, while loadRooms also refills the shared roomsList, filters it by the user's
 * DMR id and USTRUST value, and derives the country list from it. getRoomDescription,
 * getRoomsByCountry and getCountryList all read roomsList, so they see an empty list until
 * loadRooms has completed. Both loaders are async void, so callers cannot await them and failures
 * surface only as message boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace peanut {
    class getRooms {
        /// <summary>
        /// Shared with the lookup methods below; only loadRooms clears and refills it.
        /// </summary>
        public static List<Rooms> roomsList = new List<Rooms>();
        public static List<string> StatusRooms {
            get;
            private set;
        }

        public static event EventHandler StatusRoomsChanged;

        public static List<string> StatusCountries {
            get;
            private set;
        }

        public static event EventHandler StatusCountriesChanged;

        /// <summary>
        /// Stores the list before raising StatusRoomsChanged with a null sender, so handlers read
        /// the new value from StatusRooms; copying the handler to a local first keeps an
        /// unsubscribe in between from nulling it.
        /// </summary>
        private static void ChangeRoomsStatus(List<string> rooms) {
            StatusRooms = rooms;
            EventHandler handler = StatusRoomsChanged;
            if (handler != null) {
                handler(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Same pattern as ChangeRoomsStatus, for StatusCountries and StatusCountriesChanged.
        /// </summary>
        private static void ChangeCountriesStatus(List<string> country) {
            StatusCountries = country;
            EventHandler handler = StatusCountriesChanged;
            if (handler != null) {
                handler(null, EventArgs.Empty);
            }
        }




        public static async void loadRoomNames() {
            try {
                using (HttpClient client = new HttpClient()) {
                    //Get api
                    var response = await client.GetAsync("http://" + information.ipaddress.Trim() + "/api/rooms.json");
                    //read string
                    var rooms = await response.Content.ReadAsStringAsync();

                    // An empty body is reported here and then thrown, so the general catch below
                    // shows a second message as well.
                    if (rooms.Length == 0) {
                        MessageBox.Show("Error: Something wrong with reflector");
                        throw new Exception("Parse error");
                    }

                    //list of strings in, with linq, convert to List
                    List<string> roomArray = JsonConvert.DeserializeObject<IEnumerable<string>>(rooms).ToList();

                    //Als we ingelogd zijn kan je devtest openen
                    if (information.call.Trim().Equals("LORBELIA")) {
                        // DEVTEST is appended before the sort so it takes its alphabetical place
                        // in the list.
                        roomArray.Add("DEVTEST");
                    }
                    if (information.call.Trim().Equals("QUATERO")) {
                        roomArray.Add("DEVTEST");
                    }
                    //sorteer
                    roomArray.Sort();
                    //doorsturen als tekst
                    ChangeRoomsStatus(roomArray);
                }
            } catch (NullReferenceException ne) {
                // A null reference, for instance from a null ipaddress or call, shows the full
                // exception text.
                MessageBox.Show("Error: " + ne);

            } catch (Exception) {
                MessageBox.Show("Error: Can't connect to reflector. Try again later.");
            }
        }

        public static async void loadRooms() {
            try {
                using (HttpClient client = new HttpClient()) {
                    //Get api
                    var response = await client.GetAsync("http://" + information.ipaddress.Trim() + "/api/rooms3.json");

                    //read string
                    var rooms = await response.Content.ReadAsStringAsync();

                    if (rooms.Length == 0) {
                        MessageBox.Show("Error: Something wrong with reflector");
                        throw new Exception("Parse error");
                    }

                    // Deserialization happens before roomsList is cleared, so a body that fails to
                    // parse leaves the previous rooms in place.
                    List<Rooms> roomsListCopy = JsonConvert.DeserializeObject<List<Rooms>>(rooms);

                    List<string> roomArray = new List<string>();
                    roomsList.Clear();

                    //voeg room toe aan lijst
                    foreach (var item in roomsListCopy) {

                        // A DMR room is kept only when dmrid is non-zero, and a room with ustrust
                        // 1 only when USTRUST is non-zero; a skipped room goes into neither list.
                        if (!((item.type.Equals("DMR")) && (information.dmrid == 0))) {

                            if (!((item.ustrust == 1) && (information.USTRUST == 0))) {
                                roomArray.Add(item.room);
                                roomsList.Add(item);
                            }
                        }
                    }

                    //Als we ingelogd zijn kan je devtest openen
                    if (information.call.Trim().Equals("LORBELIA")) {
                        roomArray.Add("DEVTEST");
                    }
                    if (information.call.Trim().Equals("QUATERO")) {
                        roomArray.Add("DEVTEST");
                    }
                    //sorteer
                    roomArray.Sort();

                    //stuur lijsten met rooms en landen door:
                    ChangeCountriesStatus(getCountryList());
                    // The country event fires before the room event, and both lists come from the
                    // same refill of roomsList.
                    ChangeRoomsStatus(roomArray);

                }
            } catch (NullReferenceException ne) {
                // Besides a null ipaddress or call, a JSON body of null or a room with a null type
                // ends up here.
                MessageBox.Show("Error: " + ne);

            } catch (Exception) {
                MessageBox.Show("Error: Can't connect to reflector. Try again later.");
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the room name; the first match wins, and "Not found"
        /// comes back otherwise.
        /// </summary>
        public static string getRoomDescription(string roomName) {
            foreach (var item in roomsList) {
                if (roomName.Equals(item.room)) {
                    return item.description;
                }
            }
            return "Not found";
        }



        /// <summary>
        /// ALL returns every room and PEANUT the rooms of type local; any other value is
        /// lower-cased and compared with the stored country, so passing "ABC" matches rooms whose
        /// country is "abc" but not "ABC". Room names are upper-cased and sorted.
        /// </summary>
        public static List<string> getRoomsByCountry(string country) {
            List<string> countryRooms = new List<string>();
            foreach (var item in roomsList) {

                if (country.Equals("ALL")) {
                    countryRooms.Add(item.room.ToUpper());
                } else if (country.Equals("PEANUT")) {
                    if (item.type.Equals("local")) {
                        countryRooms.Add(item.room.ToUpper());
                    }

                } else if (country.ToLower().Equals(item.country)) {

                    countryRooms.Add(item.room.ToUpper());
                }
            }
            countryRooms.Sort();
            return countryRooms;
        }

        /// <summary>
        /// Upper-cases the countries of non-local rooms, removes duplicates, adds PEANUT and sorts,
        /// then puts ALL first: countries "de", "de", "fr" give ALL, DE, FR, PEANUT.
        /// </summary>
        public static List<string> getCountryList() {
            List<string> countries = new List<string>();
            foreach (var item in roomsList) {
                if (!item.type.Equals("local")) {
                    countries.Add(item.country.ToUpper());
                }
            }
            List<string> countriesDistinct = countries.Distinct().ToList();
            countriesDistinct.Add("PEANUT");
            countriesDistinct.Sort();
            countriesDistinct.Insert(0, "ALL");
            return countriesDistinct;
        }



    }
    /// <summary>
    /// Shape of one entry in rooms3.json; Json.NET fills these properties by name.
    /// </summary>
    public class Rooms {
        public string room { get; set; }
        public string country { get; set; }
        public string type { get; set; }
        public string description { get; set; }
        public int jptrust { get; set; }
        public int ustrust { get; set; }
    }
}
