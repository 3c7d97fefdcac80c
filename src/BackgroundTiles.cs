/*
 * Fetches map tiles from a tile server, keeps them as files in a local cache folder, and paints
 * them onto a Skia canvas for the extent shown by a MapView. Draw works out the tiles covering the
 * view at one zoom level. It paints cached tiles directly. When online, it starts downloads for
 * missing tiles, skipping URLs that failed before or were requested in the last 15 seconds. When
 * offline, it crops a cached tile from up to three zoom levels lower. CacheView prefetches tiles
 * for the view across zoom levels. Downloads share one static HttpClient that openClient must
 * create first, and getTileUrl and getFileName switch format at the same zoom so each URL maps to
 * one cache file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Collections;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System.Threading.Tasks;
using Plugin.Connectivity;

namespace NorvoRo
{

	public class BackgroundTiles
	{
		public string m_cacheDir;
		/// <summary>
		/// URLs whose download threw or returned under 1000 bytes; Draw skips any URL listed here,
		/// so its tile stays blank while online.
		/// </summary>
		public ArrayList m_badUrls;
		/// <summary>
		/// Holds PendingTile entries; Draw locks on this list while it reads and prunes it.
		/// </summary>
		public ArrayList m_pendingUrls;

		/// <summary>
		/// Shared by all instances and created lazily by openClient; DownloadFile returns false
		/// while it is null.
		/// </summary>
		public static HttpClient webClient;

		public string mtKey = "YOUR_MAPTILER_KEY";
		public string m_tileServer = "https://api.maptiler.com";	// NORVORO_TILES replaces it

		public BackgroundTiles()
		{
			string localFolder =  Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
			m_cacheDir = Path.Combine(localFolder, "OSM");
			Directory.CreateDirectory (m_cacheDir);

			m_badUrls = new ArrayList ();
			m_pendingUrls = new ArrayList ();
			// A non-empty NORVORO_TILES value overrides the server for both tile URLs.
			string tiles = Environment.GetEnvironmentVariable ("NORVORO_TILES");
			if (!String.IsNullOrEmpty (tiles))
				m_tileServer = tiles;
		}

		// Return size of storage in use for cache tiles
		public long getCacheStorageSize()
		{
			// Only files directly in the cache folder are counted, matching how getFileName stores
			// tiles.
			string[] dirFiles = Directory.GetFiles (m_cacheDir);
			FileInfo fi;
			long size = 0;
			foreach (string file in dirFiles)
			{
				fi = new FileInfo (file);
				size += fi.Length;
			}
			return size;

		}

		public void deleteCache()
		{
			string[] dirFiles = Directory.GetFiles (m_cacheDir);
			foreach (string file in dirFiles) {
				File.Delete(file);
			}

		}

		public void openClient()
		{
			if (webClient == null) {
				webClient = new HttpClient ();
				webClient.Timeout = TimeSpan.FromSeconds (15);
			}
		}

		public async Task<bool> CacheView(MapView view, Label status)
		{
			// The loop below runs from this zoom up to 18, so a view at zoom 15 fetches zooms 15
			// to 18, and at 19 it fetches nothing.
			int maxZoom = MapView.CalculateZoomPerScale (view.yscale);
			if (maxZoom > 19)
				maxZoom = 19;

			if (!CrossConnectivity.Current.IsConnected)
				return false;

			int count = 0;
			// The cap counts downloads started across all zooms; tiles already cached don't count,
			// so percent 25.0 means 50 downloads started.
			int maxCount = 200;
			for (int zoom=maxZoom;zoom<=18;zoom++)
			{
				SPoint w;
				LatLonBox latlonbox = view.GetExtents ();
				// The corner with max latitude and min longitude gives the minimum tile indices
				// and the opposite corner the maximum, so the nested loops cover each tile
				// touching the extent.
				Geom.WToZtp (Geom.LLToW(new LatLon (latlonbox.max.lat, latlonbox.min.lon)), zoom, out int mintilex, out int mintiley, out w);
				Geom.WToZtp (Geom.LLToW(new LatLon (latlonbox.min.lat, latlonbox.max.lon)), zoom, out int maxtilex, out int maxtiley, out w);

				for (int tilex=mintilex; tilex<=maxtilex; tilex++)
				{
					if (count >= maxCount)
						break;
					for (int tiley=mintiley; tiley<=maxtiley; tiley++)
					{
						if (count >= maxCount)
							break;
						// Any exception for one tile is swallowed so the remaining tiles are still
						// tried.
						try
						{
							double percent = 100.0 * count / maxCount;
							status.Text = "Caching base maps Z" + zoom.ToString() + " " + percent.ToString("0.0") + "%" ;

							string fileName = getFileName (zoom, tilex, tiley);
							if (!File.Exists(fileName))
								if (CrossConnectivity.Current.IsConnected)
								{
									openClient ();

									string url = getTileUrl (zoom, tilex, tiley);
									count++;
									// Awaited, so tiles download one at a time; mainPage is null,
									// so no redraw is queued.
									await DownloadFile (url, fileName, null);
								}
						}
						catch (System.Exception )
						{
						}

					}
				}
			}
			return true;
		}


		public async Task<bool> Draw(MapView view, SKCanvas canvas, MainPage mainPage)
		{
			// One zoom below the scale's zoom is used unless it reaches 19: 16 gives 15, 21 gives
			// 19.
			int maxZoom = MapView.CalculateZoomPerScale (view.yscale) ;
			if (maxZoom >= 19)
				maxZoom = 19;
			else
				maxZoom-=1;


			SPoint w;
			using SKPaint mapPaint = new SKPaint ();
			mapPaint.Color = SKColors.Blue;
			mapPaint.IsStroke = true;
			mapPaint.StrokeWidth = 4;

			using SKPaint connectingPaint = new SKPaint ();
			connectingPaint.Color = SKColors.Yellow;
			connectingPaint.IsStroke = true;
			connectingPaint.StrokeWidth = 2;
			connectingPaint.TextSize = 40;

			LatLonBox latlonbox = view.GetExtents ();
			Geom.WToZtp (Geom.LLToW(new LatLon (latlonbox.max.lat, latlonbox.min.lon)), maxZoom, out int mintilex, out int mintiley, out w);
			Geom.WToZtp (Geom.LLToW(new LatLon (latlonbox.min.lat, latlonbox.max.lon)), maxZoom, out int maxtilex, out int maxtiley, out w);

			SKImage image;
			SKRect cropRect;
			SKRect rect ;
			// Connectivity is sampled once, so every tile in this pass takes the same online or
			// offline branch.
			bool connected = CrossConnectivity.Current.IsConnected;

			for (int tilex=mintilex; tilex<=maxtilex; tilex++)
			{
				for (int tiley=mintiley; tiley<=maxtiley; tiley++)
				{
					// The tile's own corner and the corner of tile (x+1, y+1) bound it on screen;
					// these four values form the destination rectangle for every draw below.
					LatLon ll = Geom.WToLL(Geom.ZtpToW (maxZoom, tilex, tiley));
					view.scale (ll, out int xmin, out int ymax);
					ll = Geom.WToLL(Geom.ZtpToW (maxZoom, tilex+1, tiley+1));
					view.scale (ll, out int xmax, out int ymin);
					try
					{
						string fileName = getFileName (maxZoom, tilex, tiley);
						if (!File.Exists(fileName))
						{
							if (connected)
							{
								openClient ();
								string url = getTileUrl (maxZoom, tilex, tiley);
								if (m_badUrls.Contains (url))
									continue;

								bool alreadyPending = false;
								// Scanning from the end, entries older than 15 seconds are
								// removed; a newer entry for the same URL means a download is
								// already running, so the tile is skipped until it lands.
								lock (m_pendingUrls)
								{
									DateTime recently = DateTime.Now.AddSeconds (-15);
									for (int p = m_pendingUrls.Count - 1; p >= 0 ; p -- )
									{
										PendingTile pendingTile = (PendingTile)(m_pendingUrls [p]);
										if (pendingTile.timeRequested < recently)
											m_pendingUrls.RemoveAt (p);
										else if (pendingTile.url == url)
										{
											alreadyPending = true;
											break;
										}
									}
									if (!alreadyPending)
										m_pendingUrls.Add (new PendingTile (url));
								}
								if (alreadyPending)
									continue;
								MainPage.log ("Fetching missing tile");
								// Not awaited; once the file is written, DownloadFile asks
								// mainPage for a delayed redraw, which paints the tile from cache.
								DownloadFile (url, fileName,mainPage);
							}
							else
							{
								// fall back to cropping a cached lower zoom tile
								fileName = getFileName (maxZoom-1, tilex/2, tiley/2);
								if (File.Exists (fileName)) {
									// A tile one zoom lower covers 2x2 of these 256-pixel tiles,
									// so a quarter is 128 pixels: tile (5,6) uses parent (2,3)
									// cropped at x 128, y 0.
									int cropx = (tilex % 2) * 128;
									int cropy = (tiley % 2) * 128;
									cropRect = new SKRect (cropx, cropy, cropx + 128, cropy + 128);

									image = SKImage.FromEncodedData (File.ReadAllBytes (fileName));
									rect = new SKRect (xmin, ymax, xmax, ymin);
									using (image)
										canvas.DrawImage (image, cropRect, rect, null);
								} else {
									fileName = getFileName (maxZoom-2, tilex/4, tiley/4);
									if (File.Exists (fileName)) {
										// Two zooms lower, each parent covers 4x4 tiles, so the
										// crop is 64 pixels square.
										int cropx = (tilex % 4) * 64;
										int cropy = (tiley % 4) * 64;
										cropRect = new SKRect (cropx, cropy, cropx + 64, cropy + 64);
										image = SKImage.FromEncodedData (File.ReadAllBytes (fileName));
										rect = new SKRect (xmin, ymax, xmax, ymin);
										using (image)
											canvas.DrawImage (image, cropRect, rect, null);
									} else {
										fileName = getFileName (maxZoom-3, tilex/8, tiley/8);
										if (File.Exists (fileName)) {
											// Three zooms lower the crop shrinks to 32 pixels, the
											// last fallback; if none exists the tile is left
											// unpainted.
											int cropx = (tilex % 8) * 32;
											int cropy = (tiley % 8) * 32;
											cropRect = new SKRect (cropx, cropy, cropx + 32, cropy + 32);
											image = SKImage.FromEncodedData (File.ReadAllBytes (fileName));
											rect = new SKRect (xmin, ymax, xmax, ymin);
											using (image)
												canvas.DrawImage (image, cropRect, rect, null);
										}
									}
								}
							}
						}
						else
						{
							image = SKImage.FromEncodedData (File.ReadAllBytes (fileName));
							rect = new SKRect (xmin, ymax, xmax, ymin);
							using (image)
								canvas.DrawImage (image, rect, null);

						}

					}
					catch (Exception)
					{
						// A blue outline with "Err" centred marks a tile whose file or drawing
						// failed.
						canvas.DrawRect(xmin, ymax,xmax-xmin, ymin-ymax, mapPaint);
						canvas.DrawText ("Err", (xmin + xmax) / 2, (ymin + ymax) / 2, connectingPaint);
					}


				}
			}

			return true;
		}



		public string getTileUrl(int zoom, int tileX, int tileY)
		{
			// Zoom 17 and above uses hybrid JPEG, lower zooms basic PNG; getFileName uses the same
			// split with Hy_ and Ba_ prefixes and a two-digit zoom, so zoom 9 tile (3,4) becomes
			// Ba_09_3_4.png.
			if (zoom >= 17)
				return m_tileServer + "/maps/hybrid/256/" + zoom.ToString() + "/" + tileX.ToString() + "/" + tileY.ToString() + ".jpg?key=" + mtKey;
			else
				return m_tileServer + "/maps/basic/256/" + zoom.ToString() + "/" + tileX.ToString() + "/" + tileY.ToString() + ".png?key=" + mtKey;
		}

		public string getFileName(int zoom, int tileX, int tileY)
		{
			if (zoom >= 17)
				return Path.Combine(m_cacheDir, "Hy_" + zoom.ToString("00") + "_" + tileX.ToString() + "_" + tileY.ToString() + ".jpg");
			else
				return Path.Combine(m_cacheDir, "Ba_" + zoom.ToString("00") + "_" + tileX.ToString() + "_" + tileY.ToString() + ".png");
		}




		public async Task<bool> DownloadFile(string url, string filePath, MainPage mainPage)
		{
			if (webClient == null)
				return false;
			// Bodies shorter than this are not saved and mark the URL bad.
			int minSize = 1000;

			HttpResponseMessage response;
			try
			{
				 response = await webClient.GetAsync(url);
				 response.EnsureSuccessStatusCode ();

			}
			catch (Exception )
			{
				if (!m_badUrls.Contains (url))
					m_badUrls.Add (url);
				// Only the part before '?' is logged, leaving out the key query.
				MainPage.log("Tile failed to download:" + url.Split('?')[0]);
				return false;
			}

			var responseBody = await response.Content.ReadAsByteArrayAsync();

			if (responseBody.Length >= minSize)
			{
				// FileMode.Create overwrites any existing file at this path.
				using (System.IO.FileStream fs 
				= new System.IO.FileStream(filePath,System.IO.FileMode.Create))
				{
					fs.Write(responseBody,0,responseBody.Length);
					fs.Flush();
				}
				if (mainPage != null)
					mainPage.queDelayedRedraw ();
				return true;
			}
			if (!m_badUrls.Contains (url))
			{
				m_badUrls.Add (url);
				MainPage.log("Tile download error:" + url.Split('?')[0]);
			}
			return false;
		}

	}

	/// <summary>
	/// Records when a tile URL was requested; Draw treats entries older than 15 seconds as expired.
	/// </summary>
	public class PendingTile
	{
		public string url;
		public DateTime timeRequested;

		public PendingTile(string Url)
		{
			url = Url;
			timeRequested = DateTime.Now;
		}
	}
}
