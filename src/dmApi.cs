/*
 * Client for the map server's HTTP endpoints. initProduct must run first because every URL starts
 * with m_domain. Open must succeed next, because it creates the cookie-keeping HttpClient and the
 * user id that the listing, download and upload methods reuse. DownloadMapAndLayers fetches a map
 * file, loads it through Map and calls DownloadLayer for each layer, which uses DownloadString and
 * DownloadFile; UploadLayers goes the other way, posting queued pictures and then each layer's
 * edit file. Failures are mostly reported through LastError and a false or null result, long
 * operations write progress to a Label passed in, and pingAsync stands apart with its own client
 * and the static pingResponse.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Collections;
using MR.Gestures;
using Label = Xamarin.Forms.Label;

using Plugin.Connectivity;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Geolocator;
using System.IO;
using System.IO.Compression;

namespace NorvoRo
{
    /// <summary>
    /// One instance holds one logged-in session: m_client and m_uid are set by Open and read by the
    /// other instance methods, which mostly report failures through LastError rather than throwing.
    /// </summary>
    public class dmApi
    {
        /// <summary>
        /// Created by Open and cleared by Close; GetMyMaps checks it for null, while the download
        /// and upload methods assume Open has already succeeded.
        /// </summary>
        HttpClient m_client;
        /// <summary>
        /// Failing methods write a message here and a successful Open writes "Logged in"; nothing
        /// clears it, so it can still hold an older message.
        /// </summary>
        public string LastError;
        /// <summary>
        /// These statics are filled by initProduct and shared by every instance; m_domain prefixes
        /// every request URL, so initProduct must run before any request.
        /// </summary>
        public static Product m_product;
        public static string m_domain;              // server address of the active product
        public static string m_productName;         // DiamondMaps or Subsurface Maps
        public static string m_splashLogo;          // logo300Offline.png or ssmOffline300.png         
        public static string m_mrgesturesLicenseKey;        // mrgeseters license key
        /// <summary>
        /// Reset to empty when each pingAsync starts and filled with the body only after a success
        /// status, so it stays empty when offline or on any error.
        /// </summary>
        public static string pingResponse = "";     // to suport pinging.
        public string m_apiVersion = "x1";          // for tracking compatibility.  dmapi.cs.

        /// <summary>
        /// Copied from the login reply and sent as uid by GetMyMaps.
        /// </summary>
        public int m_uid;                           //active userID while logged in

        /// <summary>
        /// Picks the server domain, display name, splash image and gesture license key that match
        /// the product stored in m_product.
        /// </summary>
        public static void initProduct()
        {
            m_product = Product.Subsurface;
    
            if( m_product == Product.Subsurface )
            {
                m_domain = "https://maps-a.example";
                m_productName = "Subsurface Maps";
                m_splashLogo = "ssmOffline300.png";
                m_mrgesturesLicenseKey = "YOUR-MRGESTURES-LICENSE-KEY-A";
            }
            else
            {
                m_domain = "https://maps-b.example";
                m_productName = "Diamond Maps";
                m_splashLogo = "logo300Offline.png";
                m_mrgesturesLicenseKey = "YOUR-MRGESTURES-LICENSE-KEY-B";

            }
        }

        /// <summary>
        /// As async void, the caller cannot await it, so pingResponse should be read only after the
        /// request has had time to finish, up to the 8 second timeout.
        /// </summary>
        public static async void pingAsync( DeviceSettings set, MainPage mainPage )
        {
            pingResponse = "";

            // check connectivity
            if (!CrossConnectivity.Current.IsConnected){return;}

            // A separate short-lived client with no cookies and no redirects, so the ping never
            // touches the login session held in m_client.
            var c = new HttpClientHandler();
            c.AllowAutoRedirect = false;
            c.UseCookies = false;
            HttpClient client = new HttpClient(c);
            client.Timeout = TimeSpan.FromSeconds(8);

            if (set.gpsSource == null){set.gpsSource = "";} // this could be null if they don't set after install or clear app data.

            iMiscInfo miscInfo = DependencyService.Get<iMiscInfo>();
            string ver = miscInfo.GetVersionNumber();
            string bld = miscInfo.GetBuildNumber();

            // Map id, device id, user, GPS source, build and version go in the query string; the
            // two free string settings pass through Tools.cleanForUrl before being appended.
            string url = m_domain + "/offlineSync.ashx?a=ping" +
                "&mid=" + set.mid.ToString() +
                "&did=" + set.did.ToString() +
                "&u=" + Tools.cleanForUrl(set.user) +
                "&g=" + Tools.cleanForUrl(set.gpsSource) +
                "&b=" + bld +
                "&v=" + ver;

            // Any failure, including a non-success status or the timeout, is swallowed and leaves
            // pingResponse empty.
            try
            {
    
                HttpResponseMessage response = await client.GetAsync( url );
                response.EnsureSuccessStatusCode(); // Throw in not success
                pingResponse = await response.Content.ReadAsStringAsync();
            }
            catch (Exception x)
            {
                ;
            }
    
            // Reached whether or not the request succeeded, because the catch above handles every
            // exception; disposing the client also disposes the handler it was built with.
            client.Dispose();
        }

        /// <summary>
        /// Logs in and stores the user id on success. It returns false with LastError set when
        /// there is no connection, the credentials are null, the status is not a success, the reply
        /// has err or neither field, or any exception occurs.
        /// </summary>
        public async Task<bool> Open(String user, String pwd)
        {
            try
            {
                if (!CrossConnectivity.Current.IsConnected)
                {
                    LastError = "You are not connected to the internet";
                    return false;
                }

                var httpClientHandler = new HttpClientHandler();
                httpClientHandler.AllowAutoRedirect = false; //?? not needed but not hurting
                httpClientHandler.UseCookies = true;    //?? very import to keep the connection between requests

                // Checked after the handler is made but before Close runs, so a call with missing
                // credentials leaves any existing session open.
                if (user == null || pwd == null)
                {
                    LastError = "No user name an password provided";
                    return false;
                }

                string url = m_domain + "/account.ashx?a=login";
                // Credentials go in the form body; the password passes through Tools.encodePwd and
                // is then URL-escaped.
                var postContent = "&u=" + Tools.cleanForUrl(user) + "&p=" + Tools.cleanForUrl( Tools.encodePwd(pwd) );
                // The time is the device's local clock to the minute; api sends m_apiVersion so
                // the server can tell which client it is talking to.
                url += "&time=" + Tools.cleanForUrl( DateTime.Now.ToString("yyyy-MM-dd HH:mm") );
                url += "&api=" + m_apiVersion;

                // Open creates the client, with its cookie handler, that every later request uses;
                // a client from an earlier Open is disposed first. Other calls depend on the login
                // session kept in those cookies.
                Close();
                m_client = new HttpClient(httpClientHandler);
                // This timeout applies to every later request on this client, including file
                // downloads and uploads.
                m_client.Timeout = TimeSpan.FromSeconds(60);

                var response = await m_client.PostAsync(url, new StringContent(postContent, Encoding.UTF8, "application/x-www-form-urlencoded"));

                try // for login fail Xamarin throws an error.  I don't see how to get a nice message on this.
                { 
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception x)
                {
                    LastError = "Login Failed";
                    return false;
                }

                string resp = await response.Content.ReadAsStringAsync();
                StandardResponse sr;
                var settings = new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };
                // Unknown JSON fields are ignored; a body that is not JSON throws and ends up in
                // the outer catch as a connection error.
                sr = (StandardResponse)JsonConvert.DeserializeObject(resp, typeof(StandardResponse), settings);
                
                // Any non-null success string counts as logged in, whatever it says; success is
                // tested before err, so a reply carrying both counts as a login.
                if (sr.success != null)
                {
                    LastError = "Logged in";
                    m_uid = sr.uid;
                    return true;
                }

                if (sr.err != null)
                {
                    LastError = sr.err;
                    return false;
                }

                // shouldn't get here
                LastError = "Unknown login error";
                return false;
            }
            catch( Exception x )
            {
                LastError = "Error connecting to server:" + x.Message;
                return false;
            }
        }//Open()
    
        // -- GetMyMaps
        public async Task<MapRecord[]> GetMyMaps()
        {
            if( m_client == null )
            {
                LastError = "Connection has not been opened";
                return null;
            }

            string url = m_domain + "/account.ashx?a=getusermaps&uid=" + m_uid.ToString();

            string txt = await DownloadString(url);

            if (txt == null){return null;} //LastError is set in the download()

            MapListResponse mlr;
            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            mlr = (MapListResponse)JsonConvert.DeserializeObject(txt, typeof(MapListResponse), settings);

            // An err field wins even when maps is also present.
            if (mlr.err != null)
            {
                LastError = mlr.err;
                return null;
            }

            // Sorting uses MapRecord.CompareTo, so maps come back ordered by name; a missing maps
            // field is returned as null without changing LastError.
            if( mlr.maps != null )
            {
                Array.Sort(mlr.maps);
            }
            return mlr.maps;
        }// GetMyMaps()

        /// <summary>
        /// GETs a URL on the session client and returns the body as text. Every exception, whether
        /// a timeout, a non-success status or a client that was never opened, returns null with the
        /// same timeout message in LastError.
        /// </summary>
        public async Task<string> DownloadString( string url)
        {          
            try
            {
                HttpResponseMessage response = await m_client.GetAsync( url );
                response.EnsureSuccessStatusCode(); // Throw in not success
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception x)
            {
                LastError = "Request Timed out";
                return null;
            }
        }//DownloadText

        /// <summary>
        /// Downloads base map tiles one at a time into each MissingTile's localPath, with a running
        /// count in status. The result of each DownloadFile call is not used, so a tile that fails
        /// leaves its path unwritten and the loop moves on.
        /// </summary>
        public async Task<bool> DownloadOsmTiles( ArrayList tiles, Label status )
        {
            int count = 0;

            // At 300 dpi the max area is 33.10 x 23.39 inches.
            // 33.1 x 23.39 = 773.7 ideally 4x4 inch squares = 256 inches, which is 16 basemaps requests
            // the tiles have been pre-sized to fit that way so remove anything extra
            while( tiles.Count > 16 )
            {
                // Removes from the end, so the first 16 entries are kept and the caller's list is
                // changed in place; for example 20 tiles lose the last 4 and status then reads "of
                // 16".
                tiles.RemoveAt(tiles.Count - 1);
            }

            // foreach casts every element to MissingTile, so the list must hold nothing else.
            foreach( MissingTile m in tiles)
            {
                status.Text = "Getting basemaps " + (++count).ToString() + " of " + tiles.Count.ToString() + "...";

                // Size, lon and lat use one decimal place and the invariant culture, so the
                // separator is always a dot; for example a lat of 51.26 is sent as 51.3.
                string url = m_domain + "/offlineSync.ashx?a=getOsmTile" +
                    "&size=" + m.size.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "&lon=" + m.lon.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "&lat=" + m.lat.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                
                // With minSize 24, a body shorter than 24 bytes is not written, though the call
                // still returns true.
                await DownloadFile(url, m.localPath, 24);
            }
            return true;
        }

        /// <summary>
        /// Sends a map's local edits one layer at a time, first the layer's queued pictures and
        /// then its edit file. Every return path gives null, so callers learn the outcome only
        /// through the status text.
        /// </summary>
        public async Task<Map> UploadLayers(int mid, Label status, int deviceId )
        {
            Map m;
            int fileCount = 0;
            try
            {
                m = Map.loadFromFile(mid, true, null);//custFolder      
                if (m == null)
                {
                    status.Text = this.LastError;
                    await Task.Delay(1000);
                    return null;
                }

                // count layers
                for (int j = 0; j < m.layers.Length; j++)
                {
                    if (File.Exists(m.layers[j].EditFilePath)) { ++fileCount; }
                }
                if (fileCount == 0)
                {
                    status.Text = "Nothing to upload";
                    await Task.Delay(1000);
                    return null; 
                }

            }
            catch (Exception x)
            {
                status.Text = "Error while loading map";
                return null;
            }

            int successCount = 0;
            int failCount = 0;

            // checking where it fails
            int step = 0;
            // Counts non-success statuses in a row; a successful picture upload, or the start of a
            // layer file upload, sets it back to zero.
            int timeoutCount = 0;

            var settings = new JsonSerializerSettings  { MissingMemberHandling = MissingMemberHandling.Ignore };

            for ( int i = 0; i < m.layers.Length; i++)
            {
                HttpResponseMessage response;

                Layer layer = m.layers[i];
                // convertLegacyPics runs before getPicQue for every layer, so both storage forms
                // are gathered into the queue before it is read.
                layer.convertLegacyPics();
                var qued = layer.getPicQue();
                if (qued != null && qued.Count > 0 )
                {
                    step = 101;
                    status.Text = "Uploading pics...";

                    step = 102;
                    int picCount = 0;
                    // Entries are never removed from qued inside the loop; they are marked with
                    // remove, and the whole list goes to savePicQue afterward.
                    foreach ( QuedPic qp in qued )
                    {
                        try
                        {
                            // failCount in the loop might be a problem.
                            // check for nulls(if the user deleted the image)
                            if( !File.Exists( qp.path )) { qp.remove = true; continue; }

                            // if this has failed to many times try to stop it from futher trying
                            if (qp.failCount >= 3) { qp.remove = true; continue; }

                            step = 103;
                            ++picCount;

                            // The raw bytes are posted with no content type, and only the file
                            // name, without its folder, is sent to the server.
                            byte[] picBytes = File.ReadAllBytes(qp.path);
                            step = 104;
                            var fileContent = new ByteArrayContent(picBytes);
                            step = 105;
                       
                            string filename = Path.GetFileName(qp.path);
                            step = 106;

                            status.Text = "Uploading " + filename;  

                            step = 107;

                            string url = m_domain + "/vtlayer.ashx?a=uploadimgdata&format=raw&replace=1" +
                                "&l=" + layer.lid.ToString() + 
                                "&did=" + deviceId.ToString() +
                                "&name=" + Tools.cleanForUrl(filename);
                            step = 108;

                            response = await m_client.PostAsync(url, fileContent);

                            try
                            {
                                response.EnsureSuccessStatusCode();
                            }
                            catch( Exception x)
                            {
                                //this could be caused by a server deadlock.  Retry later?
                                status.Text = "Upload timed out";
                                await Task.Delay(2000);
                                qp.failCount++;
                                ++failCount;
                                // After two failed statuses the loop over this layer's queued pics
                                // stops; a later success sets the count back to zero.
                                if( ++timeoutCount >= 2 ) { break; } 
                            }

                            // After a non-success status that did not stop the loop, the body is
                            // still read and parsed; only a success reply deletes the picture.
                            step = 109;
                            string resp = await response.Content.ReadAsStringAsync();

                            step = 110;

                            StandardResponse sr = (StandardResponse)JsonConvert.DeserializeObject(resp, typeof(StandardResponse), settings);

                            // On success the local picture is deleted and the entry is marked for
                            // removal; any other 2xx reply leaves it queued with its failCount
                            // unchanged.
                            if (sr.success != null)
                            {
                                step = 111;
                                timeoutCount = 0;

                                File.Delete(qp.path);
                                qp.remove = true;

                            }

                            step = 112;

                        }
                        catch (Exception x) 
                        {
                            // Exceptions such as an unreadable file or a body that is not JSON add
                            // one to the picture's failCount, and the message stays on screen for
                            // four seconds.
                            qp.failCount++;
                            status.Text = "Pic upload failed at step " + step.ToString() + ": " + x.Message;
                            await Task.Delay(4000);

                        }
                    }//for each qued pic

                    //save any that couldn't get uploaded
                    layer.savePicQue( qued );
 
                }//if any qued pics                

                // the upload is after the photos so the last thumb will get used.
                if( File.Exists( m.layers[i].EditFilePath))
                {
                    step = 113;
                    try
                    {
                        step = 1;
                        status.Text = "Uploading " + m.layers[i].name + "...";
                        // Set back to zero so that picture timeouts on this layer do not carry
                        // over into its edit file upload.
                        timeoutCount = 0;

                        step = 2;
                        var fileContent = new ByteArrayContent(File.ReadAllBytes(m.layers[i].EditFilePath));

                        step = 3;
                        // Unlike the picture uploads, this posts to offlineSync and sends the map
                        // id as well as the layer and device ids.
                        string url = m_domain + "/offlineSync.ashx?a=updatelayer&mid=" + mid.ToString() + "&lid=" + m.layers[i].lid.ToString() + "&did=" + deviceId.ToString();

                        step = 4;
                        response = await m_client.PostAsync(url, fileContent);

                        try
                        {
                            response.EnsureSuccessStatusCode();
                        }
                        catch (Exception x)
                        {
                            //this could be caused by a server deadlock.  Retry later?
                            status.Text = "Upload timed out";
                            await Task.Delay(2000);
                            ++failCount;
                            if (++timeoutCount >= 2) { break; }
                           
                        }

                        string resp = await response.Content.ReadAsStringAsync();

                        step = 5;

                        StandardResponse sr = (StandardResponse)JsonConvert.DeserializeObject(resp, typeof(StandardResponse), settings);
                        // Success deletes the edit file, so a later run no longer counts this
                        // layer; an err reply or an empty reply shows a message for a few seconds
                        // and the file stays.
                        if (sr.success != null)
                        {
                            step = 6;
                            ++successCount;
                            timeoutCount = 0;

                            File.Delete(m.layers[i].EditFilePath);

                        }
                        else if (sr.err != null)
                        {
                            step = 7;
                            ++failCount;
                            status.Text = sr.err;
                            await Task.Delay(3000);
                        }
                        else
                        {
                            step = 8;
                            ++failCount;
                            status.Text = "Error uploading";                    
                            await Task.Delay(2000);
                        }
                        step = 9;
                   
                    }
                    catch (Exception x)
                    {
                        status.Text = "Layer upload failed at step " + step.ToString() + ": " + x.Message;
                        await Task.Delay(4000);

                    }
                }//uploadfile exists
            }//for loop

            // For example, three layers with edit files of which two succeed give "2 of 3 layers
            // updated".
            status.Text = successCount.ToString() + " of " + fileCount.ToString() + " layers updated";
            await Task.Delay(2000);

            return null;

        }//UploadLAyers

        /// <summary>
        /// Downloads the map file to its local path, loads it, then downloads each layer in order
        /// with a percentage in status. It returns the loaded map even when some layers fail, and
        /// null only when the map file cannot be fetched or loaded.
        /// </summary>
        public async Task<Map> DownloadMapAndLayers(int mid, Label status)
        {
            status.Text = "Downloading Map... (0%)";

            string filePath = Map.GetMapPath(mid);

            string url = m_domain + "/offlineSync.ashx?a=getmap&mid=" + mid.ToString();

            if (! await DownloadFile(url, filePath) )
            {
                status.Text = this.LastError;
                return null; 
            }

            // layers result read in below
            Map m = Map.loadFromFile(mid, true, null);//custFolder
            if (m == null)
            {
                status.Text = this.LastError;
                return null; 
            }

            status.Text = "Loading Layers...(9%)";

            // The first 10 percent stands for the map file and the rest is split evenly across
            // layers; with 3 layers each adds 30, so status shows 10, 40 and 70 percent before
            // each download.
            double pct = 10;
            double percentPerLayer;
        
            // The zero-layer branch only avoids a division by zero, since the loop below does not
            // run then.
            if( m.layers.Length > 0 ) { percentPerLayer = (100-pct) / m.layers.Length; }
            else { percentPerLayer = 1; }

            int layerErrors = 0;
            for ( int i= 0; i <  m.layers.Length; i++)
            {
                {
                    status.Text = "Downloading " + m.layers[i].name + "... (" + pct.ToString("0") + "%)";
                    // A failed layer is counted and the rest still download; LastError keeps only
                    // the last failure's message.
                    if( ! await DownloadLayer( m.layers[i].lid, mid) ){ ++layerErrors; }
                }

                pct += percentPerLayer;
            }

            string mes = "";
            
            if( m.layers.Length == 0)
            {
                mes = "Download Complete.  Map has no layers";
            }
            else if( layerErrors > 0 )
            {
                mes = "Error: " + layerErrors.ToString() + " of " + m.layers.Length + " layers failed to download";
            }
            else
            {
                mes = "Download Complete";
            }

            status.Text = mes;

            return m;
        }//DownLoadLayers

        /// <summary>
        /// Asks the server for a layer package, then downloads the zip it names into the layer's
        /// folder and unpacks it there. A reply without zipfile returns true with nothing
        /// downloaded.
        /// </summary>
        public async Task<bool> DownloadLayer( int lid, int mid )
        {
            string dir = Layer.GetLayerDir(lid);
            string zipPath = Path.Combine(dir, "download.zip");

            string url = m_domain + "/offlineSync.ashx?a=getlayer&lid=" + lid.ToString() + "&mid=" + mid.ToString();

            string txt = await DownloadString(url);
            if ( txt == null ){ return false; } //LastError is set in the download()


            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            DownloadLayerResponse dlr = (DownloadLayerResponse)JsonConvert.DeserializeObject(txt, typeof(DownloadLayerResponse), settings);


            if (dlr.zipfile != null)
            {
                // zipfile is joined to m_domain with a slash, so it must be a path relative to the
                // server root.
                url = m_domain + "/" + dlr.zipfile;
                if ( !await DownloadFile( url, zipPath) ) { return false; }                

                // Unpacks into the same folder that holds download.zip.
                Tools.Unzip( zipPath, dir );
            }

            return true;
        }//DownloadLayer

        /// <summary>
        /// Writes the body to filePath and replaces any existing file; an empty body leaves the old
        /// file in place and still returns true. Any exception, including a disk write error,
        /// returns false with the timeout message.
        /// </summary>
        public async Task<bool> DownloadFile(String url, String filePath)
        {
            try
            {
                var response = await m_client.GetAsync( url );
                response.EnsureSuccessStatusCode();//only 2**** result was okay

                var f = await response.Content.ReadAsByteArrayAsync();
                if (f.Length > 0)
                {
                    File.WriteAllBytes(filePath, f);
                }
            }
            catch (Exception x)
            {
                this.LastError = "Request Timed out";
                return false;
            }

            return true;
        }
        /// <summary>
        /// Works like the two-argument version but does not write bodies smaller than minSize
        /// bytes. Only a non-success status becomes false; an exception from the request itself,
        /// such as a timeout, reaches the caller.
        /// </summary>
        public async Task<bool> DownloadFile(String url, String filePath, int minSize )
        {
            var response = await m_client.GetAsync(url);

            try // for login fail Xamarin throws an error.  I don't see how to get a nice message on this.
            {
                response.EnsureSuccessStatusCode();
            }
            catch (Exception x)
            {
                LastError = "Request Timed out";
                return false;
            }

            var f = await response.Content.ReadAsByteArrayAsync();

            // careful, valid stuff could be < 1k
            if (f.Length > 0 && f.Length >= minSize )
            {
                File.WriteAllBytes(filePath, f);
            }


            return true;
        }


        /// <summary>
        /// Disposes the session client and sets it to null, so GetMyMaps then reports the
        /// connection as not opened; a second call does nothing.
        /// </summary>
        public void Close()
        {
            if (m_client != null)
            {
                m_client.Dispose();
                m_client = null;
            }
        }
    }//class
   
    // api result for login
    public class StandardResponse
    {
        /// <summary>
        /// Callers only test this for null; its text is not read.
        /// </summary>
        public String success;
        public string err;
        public int uid; //== mobile userid
    }

    /// <summary>
    /// IComparable orders records by name for Array.Sort in GetMyMaps; comparing with an object
    /// that is not a MapRecord fails on the cast.
    /// </summary>
    public class MapRecord : IComparable
    {
        public int mid;
        public string name;
        public int aid;
        public int sid;
        public string dateCreated;
        public double lat;
        public double lon;
        public int zoom;
        public int status;
        public string startMes;
        public int[] mgrs;

        public override string ToString()
        {
            return name;
        }

        public int CompareTo( Object obj)
        {
            MapRecord m = (MapRecord) obj;
            // string.CompareTo is culture-sensitive, so the order follows the device's current
            // culture.
            return this.name.CompareTo(m.name);
        }
    }

    /// <summary>
    /// Reply shape for getusermaps; GetMyMaps deserializes it with unknown fields ignored and
    /// checks err before maps.
    /// </summary>
    class MapListResponse 
    {
        public String success;
        public string err;
        public MapRecord[] maps;
    }

    // api result for getlayer: the layer's zip, relative to the server root
    class DownloadLayerResponse
    {
        public string zipfile;
        public string err;
    }

    class EditToolbar
    {
    }
}
