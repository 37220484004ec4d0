/*
 * Fetches a JSON list of masters from the configured URL and stores each entry as a (master, port,
 * name) tuple in information.masterList, which the search methods then read by master value or by
 * position. get returns null on timeouts and web errors, so getMasters checks the text before
 * parsing it, and new entries are appended to whatever the list already holds.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace peanut {
    class getPeanutMasters {
        //Haalt de gehele api op en retourneerd rooms.
        private static string get(string url) {
            // Reads the whole response body as UTF-8, with the wait bounded by the 5000 ms
            // timeout; any exception other than the two caught below reaches the caller.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 5000;
            try {
                using (var response = request.GetResponse())
                    using (var stream = response.GetResponseStream())
                        using (var streamReader = new StreamReader(stream, Encoding.UTF8))
                            return streamReader.ReadToEnd();
            } catch (TimeoutException toe) {
                MessageBox.Show(toe.Message, "Error ", MessageBoxButtons.OK);
                return null;
            } catch (WebException we) {
                // A timed-out request comes as a WebException.
                if (we.Status == WebExceptionStatus.Timeout)
                    MessageBox.Show(we.Message, "Error ", MessageBoxButtons.OK);
                return null;
            }

        }

        public static void getMasters() {

            // Each call to get makes its own request, so the URL is fetched twice here, and a null
            // or empty first body skips everything.
            if (!string.IsNullOrEmpty(get(Properties.Settings.Default.mastersUrl))) {
                dynamic rooms = JsonConvert.DeserializeObject(get(Properties.Settings.Default.mastersUrl));

                try {
                    if (rooms.Count > 0) {
                        var jsonLength = rooms.Count;

                        for (int i = 0; i < jsonLength; i++) {
                            string nr = rooms[i].master;
                            string ip = rooms[i].port;
                            string name = rooms[i].name;


                            information.masterList.Add(Tuple.Create(nr, ip, name));

                            //alleen de eigenaar mag toegang tot zijn eigen Node
                            if (name.Equals("LORBELIA") && !information.call.Equals("LORBELIA")) {
                                // Tuples compare by value, so removing a freshly created tuple
                                // deletes the first equal entry, which undoes the Add above for
                                // every caller whose call is not LORBELIA.
                                information.masterList.Remove(Tuple.Create(nr, ip, name));
                            }
                        }
                    }
                } catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) {

                } catch (Exception) {

                }
            }
        }

        /// <summary>
        /// Returns the zero-based position of the first entry whose Item1 equals name exactly, or
        /// -1 when none does.
        /// </summary>
        public static int searchName(string name) {
            int index = 0;

            foreach (var item in information.masterList) {
                if (item.Item1.Equals(name)) {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// The loop only tests whether the list has an entry, since its body returns on the first
        /// pass; an empty list yields the fixed host name, and an nr outside the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string searchNr(int nr) {
            foreach (var item in information.masterList) {
                return information.masterList[nr].Item1;
            }
            return "peanut.reflector-host.example";
        }
    }
}
