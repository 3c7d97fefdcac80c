using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace NorvoRo
{
	public class GpsController
	{
		public const string NONE = "GPS Off";
		public const string ONBOARD = "Device's Onboard GPS";

		// access members
		public double lat;              //WGS84
		public double lon;
		public double elev;
		public double uncertainty;
		public string hdop;
		public DateTime timeOfFix;
		public string qualityOfFix;
		public string metadata;
		public string lastError;
		public bool following;
		public bool zoomToNextFix;
		public bool suppressFollow;     // used to temporarily suppress following after touch events

		// private members
		private SKCanvasView overlayCanvas;
		private SKCanvasView mapCanvas;
		private IGeolocator m_coreLocation;
		private iLocationService m_locationService;		// android only
        private MainPage m_mainPage;
		private BtGpsDevice m_btDevice;
		private Label m_statusLabel;
		private bool m_redrawOverlayCanvas;
		private bool m_redrawMapCanvas;
        private bool m_redrawTimerRunning;
        private RadioDetectionListener m_rd;

		public bool hasFix(double maxAgeSeconds, double maxAccuracyMeters)
		{
			// A fix counts only while its age is within maxAgeSeconds. After Clear the time is
			// DateTime.MinValue, so this returns false until the first fix arrives.
			if ((DateTime.Now - timeOfFix).TotalSeconds > maxAgeSeconds) {
				return false;
			}
			// A maxAccuracyMeters of 0 turns the accuracy check off. Otherwise the fix must be at
			// least that good, for example 4.2 m passes a limit of 5.
			if (maxAccuracyMeters != 0 && uncertainty > maxAccuracyMeters) {
				return false;
			}
			return true;
		}

		public GpsController(MainPage mainPage, SKCanvasView overlay, SKCanvasView map)
		{
			m_mainPage = mainPage;
			overlayCanvas = overlay;
			mapCanvas = map;
            Clear();
		}

		private void startRedrawTimer()
		{
			// This guard stops a second timer from starting when Connect is called again while one
			// is already running.
			if(m_redrawTimerRunning) {
				// already running so skip it
				return;
			}
			m_redrawTimerRunning = true;

			//start a timer to redraw the canvas if needed
			Device.StartTimer(TimeSpan.FromMilliseconds(500), () => 
            {
                // stopRedrawTimer only clears the flag. The timer ends itself on its next tick by
                // returning false.
                if (m_redrawTimerRunning == false)
                {
                    return false;
                }

                if (m_redrawMapCanvas == true)
                {
                    m_redrawMapCanvas = false;
                    mapCanvas.InvalidateSurface();
                }
                if (m_redrawOverlayCanvas == true)
                {
                    m_redrawOverlayCanvas = false;
                    overlayCanvas.InvalidateSurface();
                }
                return true;    // true=restart timer
			});
		}

		/// <summary>
		/// Once the flag is cleared, startRedrawTimer can start a fresh timer before the old one
		/// has ended. Both would then keep running, since each sees the flag set again.
		/// </summary>
		private void stopRedrawTimer()
		{
			m_redrawTimerRunning = false;
		}

        public async void GpsButtonClicked()
        {
            // setup gps if device setting has never been made
			if (m_mainPage.m_deviceSettings.gpsSource == null) {
				m_mainPage.m_deviceSettings.gpsSource = NONE;
			}
			// ZoomTo returns true when a source is already active. Only when nothing is active do
			// we connect, and the setup form opens only if that connect fails.
			if(ZoomTo() == false) {
				bool connectFailed = !await Connect();
				if(connectFailed) {
					// setup form
					DoSetupForm();
				}
			}
		}

		public bool ZoomTo()
		{
			if (m_btDevice != null && m_btDevice.IsRunning()) {
				zoomToNextFix = true;
				following = true;
				return true;
			}

			// The iOS geolocator counts as active only while it is listening, like the other two
			// sources; Disconnect stops it but leaves it set.
			if (m_coreLocation != null && m_coreLocation.IsListening) {
				zoomToNextFix = true;
                following = true;
	            return true;
            }

			if (m_locationService != null && m_locationService.IsRunning()) {
				zoomToNextFix = true;
                following = true;
	            return true;
            }

			return false;
		}

        public void showGpsMessage(string mes, bool formOnly)
		{
			// show in setup form?
			if (m_statusLabel != null && m_statusLabel.IsVisible) {
				m_statusLabel.Text = mes;
			} else {
				if (formOnly == false) {
					m_mainPage.DisplayAlert("GPS", mes, "OK");
				}
			}
		}

        public void Disconnect()
        {
			stopRedrawTimer();

			if (m_btDevice != null && m_btDevice.IsRunning()) {
				m_btDevice.Stop();
			}
            if (m_coreLocation != null && m_coreLocation.IsListening) {
                m_coreLocation.StopListeningAsync();
                m_coreLocation.PositionChanged -= coreLocation_PositionChanged;
            }
            if (m_locationService != null) {
                m_locationService.Stop();
            }

            if (m_statusLabel != null && m_statusLabel.IsVisible) {
				lastError = "Disconnected";
			}
        }
      
		/// <summary>
		/// The status label polls the device's last error every second until the form closes. A new
		/// device chosen in the picker is started without stopping the previous one.
		/// </summary>
		public async void DoRd8100Test()
		{
			StackLayout stack = new StackLayout();
            stack.Orientation = StackOrientation.Vertical;
            stack.HorizontalOptions = LayoutOptions.FillAndExpand;
            stack.VerticalOptions = LayoutOptions.FillAndExpand;
            stack.Spacing = 8;
            stack.Padding = 8;
            stack.BackgroundColor = Color.FromHex("BFA68F");

            var devPrompt = new Label { Text = "Select Radio Detection source" };
            devPrompt.HorizontalOptions = LayoutOptions.FillAndExpand;
            stack.Children.Add(devPrompt);

			// get the RD8100 interface
			if (m_rd == null) {
				// The Radio Detection service is fetched once and reused, so later tests use the
				// same instance.
				m_rd = DependencyService.Get<RadioDetectionListener>();
			}

			ArrayList devList = m_rd.GetPairedDevices();

			Picker deviceControl = new Picker
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};
			deviceControl.Items.Add("<select a device>");
			deviceControl.BackgroundColor = Color.White;
			deviceControl.SelectedIndex = 0;

            string error = "";
            if (devList != null) {
                foreach (string name in devList) {
                    deviceControl.Items.Add(name);
                }
            } else
            {
                // get the error
                error = m_rd.GetLastError();
            }

			deviceControl.SelectedIndexChanged += (object sender, EventArgs e) =>
			{
				string deviceName = (string)((Picker)sender).SelectedItem;
				m_rd.Start(deviceName);
			};
			stack.Children.Add(deviceControl);

			// status area
			var status = new Label { Text = error, LineBreakMode = LineBreakMode.WordWrap };
			status.Margin = new Thickness(30);
			status.BackgroundColor = Color.LightGray;
			status.HorizontalOptions = LayoutOptions.FillAndExpand;
			stack.Children.Add(status);

			// cancel button
			var cancel = new Button()
            {
                Text = "Close",
                HorizontalOptions = LayoutOptions.Center,
                Padding = 10
            };
            cancel.Clicked += (object sender, EventArgs e) =>
			{
				m_rd.Stop();
                m_mainPage.CloseMenuForm();
			};
            stack.Children.Add(cancel);

            // show the form
            m_mainPage.ShowFullScreenForm("Radio Detection Test", null, stack, FormNames.None);

			//start a timer to monitor status
			Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
				if (status != null && status.IsVisible)
				{
					status.Text = m_rd.GetLastError();
					return true;
				}
				return false;
			});
		}

        public async Task<bool> Connect()
        {
			if (String.IsNullOrEmpty(m_mainPage.m_deviceSettings.gpsSource)) {
				m_mainPage.m_deviceSettings.gpsSource = NONE;
			}
			// Every connect starts from a cleared state, so values from the previous source are
			// never shown as the new source's fix.
			Clear();

			// use Xamarin's core location library if selected
			if (m_mainPage.m_deviceSettings.gpsSource == ONBOARD) {

				// Note: first time run, this will ask for permission if needed
				PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
				// The permission is requested only when the check does not already report Granted.
				// The result is then checked again, because the user may refuse.
				if (status != PermissionStatus.Granted) {
					var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
					status = results[Permission.Location];
				}
				if (status != PermissionStatus.Granted) {
					lastError = "This app does not have permission to access the device's location";
					showGpsMessage(lastError, false);
					Disconnect();
                    return false;
                }

				// Android onboard gps
				if (Device.RuntimePlatform == Device.Android) {
					if (m_locationService == null) {
						m_locationService = DependencyService.Get<iLocationService>();
					}
					// On Android a failed Start still returns true and turns following on. The
					// error shows in the form or an alert, and the app waits for fixes anyway.
					if (!m_locationService.Start(this)) {
						lastError = m_locationService.GetLastError();
						showGpsMessage(lastError, false);
					}
					zoomToNextFix = true;
                    following = true;
 					startRedrawTimer();
                    return true;
				}

				// else iOS Xamarin core location
				m_coreLocation = CrossGeolocator.Current;
				m_coreLocation.DesiredAccuracy = 1;

				// Each failure path sets m_coreLocation back to null, so ZoomTo does not treat
				// this source as active.
				if (CrossGeolocator.IsSupported == false) {
					lastError = "Geolocation is not supported on this device.  Check app permissions";
					showGpsMessage(lastError, false);
                    m_coreLocation = null;
                    return false;
                }
                if (m_coreLocation.IsGeolocationAvailable == false) {
					lastError = "Geolocation is not available on this device.  Check app permissions";
					showGpsMessage(lastError, false);
					m_coreLocation = null;
					return false;
                }
                if (m_coreLocation.IsGeolocationEnabled == false) {
					lastError = "Geolocation is not enabled on this device";
					showGpsMessage(lastError, false);
					m_coreLocation = null;
                    return false;
                }
                // The handler is attached only when not already listening, and Disconnect detaches
                // it, so reconnecting does not add a second PositionChanged subscription.
                if (m_coreLocation.IsListening == false) {
					m_coreLocation.StartListeningAsync(TimeSpan.FromSeconds(1), 0, false, null); 
					m_coreLocation.PositionChanged += coreLocation_PositionChanged;
                }
				zoomToNextFix = true;
				following = true;
				startRedrawTimer();
				return true;
			}

			// Any source other than NONE or ONBOARD is taken as the name of a paired Bluetooth
			// device.
			if (m_mainPage.m_deviceSettings.gpsSource != NONE) {
				createBluetoothInterface();
				if (m_btDevice.Start(m_mainPage.m_deviceSettings.gpsSource, this)) {
					zoomToNextFix = true;
					following = true;
					startRedrawTimer();

					return true;
				} else {
					// failed - tell user and return with setup form open to try again
					lastError = m_btDevice.GetLastError();
					showGpsMessage(lastError, false);
					return false;
				}
			}
            return false;
        }

        public async void DoSetupForm()
        {
			// may get called withOUT first calling GpsButtonClicked, so set default device if necessary
			if (m_mainPage.m_deviceSettings.gpsSource == null) {
				m_mainPage.m_deviceSettings.gpsSource = NONE;
			}
			// may also get called without a device set if GPS is not selected and gps has never been activated
			if (m_mainPage.m_deviceSettings.gpsSource != NONE && m_btDevice == null  && m_coreLocation == null && m_locationService == null) {
				m_mainPage.m_deviceSettings.gpsSource = NONE;
            }

            // stack layout with titles and separator lines as desired
            StackLayout stack = new StackLayout();
            stack.Orientation = StackOrientation.Vertical;
            stack.HorizontalOptions = LayoutOptions.FillAndExpand;
            stack.VerticalOptions = LayoutOptions.FillAndExpand;
            stack.Spacing = 8;
            stack.Padding = 8;
            stack.BackgroundColor = Color.FromHex("BFA68F");

            var devPrompt = new Label { Text = "Select a GPS source" };
            devPrompt.HorizontalOptions = LayoutOptions.FillAndExpand;
            stack.Children.Add(devPrompt);

            ArrayList devList = null;
            string error = "";
            // An exception while listing Bluetooth devices leaves devList null, and the picker
            // then offers only NONE and ONBOARD, with the exception's message as the error.
            try {
				createBluetoothInterface();
				devList = m_btDevice.GetPairedDevices();
			}
            catch (Exception ex) {
				error = lastError = ex.Message;
            }

            Picker deviceControl = new Picker
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            deviceControl.Items.Add(NONE);
            deviceControl.Items.Add(ONBOARD);
            deviceControl.BackgroundColor = Color.White;
            if (m_mainPage.m_deviceSettings.gpsSource == NONE)
            {
                deviceControl.SelectedIndex = 0;
            }
            if (m_mainPage.m_deviceSettings.gpsSource == ONBOARD) {
				deviceControl.SelectedIndex = 1;
			}

            if (devList != null) {
                foreach (string name in devList) {
                    deviceControl.Items.Add(name);
					// The stored source is matched by device name. If the name is no longer
					// paired, no index is set for it.
					if (m_mainPage.m_deviceSettings.gpsSource == name) {
						deviceControl.SelectedIndex = deviceControl.Items.Count - 1;
					}
				}
            } else if (error == "")
            {
				// get the error
				error = m_btDevice.GetLastError();
			}

			// This handler is attached only after SelectedIndex is set above, so setting up the
			// picker does not trigger a reconnect.
			deviceControl.SelectedIndexChanged += Picker_SelectedIndexChanged;
			stack.Children.Add(deviceControl);

			// status area
			var status = new Label { Text = error, LineBreakMode = LineBreakMode.WordWrap };
			status.Margin = new Thickness(30);
            status.BackgroundColor = Color.LightGray;
            status.HorizontalOptions = LayoutOptions.FillAndExpand;
            stack.Children.Add(status);
			// Keeping the label here sends showGpsMessage text into the form instead of an alert
			// while the form is visible.
			m_statusLabel = status;	//save so GPS can update it

			// cancel button
			var cancel = new Button()
            {
                Text = "Close",
                HorizontalOptions = LayoutOptions.Center,
                Padding = 10
            };
            cancel.Clicked += (object sender, EventArgs e) => 
			{
				m_mainPage.CloseMenuForm();
			};
            stack.Children.Add(cancel);

            // show the form
            m_mainPage.ShowFullScreenForm("GPS Setup", null, stack, FormNames.None);

			//start a timer to refresh gps data
			Device.StartTimer(TimeSpan.FromSeconds(1), () => 
            {
				// The refresh ends itself once the form's label is no longer visible, returning
				// false to stop the timer.
				if (m_statusLabel != null && m_statusLabel.IsVisible) {
					// convert meters to feet
					double uncertFt = uncertainty / 0.3048;
					m_statusLabel.Text = "Time: " + timeOfFix.ToString("HH:mm:ss") +
										"\r\nQuality: " + qualityOfFix + 
										"\r\nLat: " + lat.ToString("0.0000000") +
										"\r\nLon:" + lon.ToString("0.0000000") +
										"\r\nElev: " + elev.ToString("0.0") + "ft" +
										"\r\nHorizontal Accuracy:" + uncertFt.ToString("0.00") + "ft" +
										"\r\n--------\r\n" + metadata + "\r\nError:" + lastError;
					return true;
				}
				return false;
			});

		}

        private void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
			// change the GPS
			Disconnect();

			var picker = (Picker)sender;
            string deviceName = (string)picker.SelectedItem;

			// update our stored device settings and save
			m_mainPage.m_deviceSettings.gpsSource = deviceName;
			m_mainPage.m_deviceSettings.SaveToFile();

			// start listening to selected device
			Connect();
        }

        void coreLocation_PositionChanged(object sender, PositionEventArgs e)
        {
            // this is done so one code base can be used for all devices
            qualityOfFix = "Core Location";
            lat = e.Position.Latitude;
			lon = e.Position.Longitude;
			elev = e.Position.Altitude / 0.3048;		// convert meters to ft
			uncertainty = e.Position.Accuracy;

			string md = "";
			md += "provider: Core Location\r\n";
			md = md + "Vertical Accuracy: " + e.Position.AltitudeAccuracy + "\r\n";
			metadata = md;

			UpdatePosition();
        }

		public void UpdatePosition()
		{
			MapView view = m_mainPage.m_view;
			timeOfFix = DateTime.Now;
            m_redrawOverlayCanvas = true;   // redraw compass
			LatLonBox zoomTo;

			//if we are following the location, keep the current position visible, 
			//buffering the box by 10%; don't do anything here if suppressing follow this time.
			if (following && !suppressFollow && !zoomToNextFix)
            {
				// Shrinking the view box by 10% makes the map pan once the fix comes near an edge,
				// not only after it has left the screen.
				zoomTo = view.GetExtents().Expand(-.1);
				LatLon ll = new LatLon(lat, lon);
				if (!zoomTo.Contains(ll))
                {
					zoomToNextFix = false;
					view.PanTo(ll, false);
					m_redrawMapCanvas = true;
					m_redrawOverlayCanvas = true;
                }
			}
			else
            {
				//if not following, just update the position; a zoom to the next fix (GPS button)
				//comes before following
				if (zoomToNextFix)
                {
					zoomToNextFix = false;
					zoomTo = new LatLonBox(lat, lon, 18);
					view.ZoomTo(zoomTo, false);
					m_redrawMapCanvas = true;
					m_redrawOverlayCanvas = true;
                }
			}
		}

		public void OnViewChanged (MapView view)
        {
			// Following stops once the user moves the map so the fix is off screen.
			if (following)
            {
				if (!view.GetExtents().Contains(new LatLon(lat, lon))) {
					following = false;
				}
			}
			// suppressFollow covers only the next view change and is cleared here.
			suppressFollow = false;
		}

		public void DrawLocation(SKCanvas canvas, MapView view)
		{

			// only draw if valid position
			if (hasLocation()) {
				if (view != null) {
					using SKPaint circleBorder = new SKPaint();
					circleBorder.StrokeWidth = 10;
					circleBorder.IsStroke = true;
					circleBorder.Color = SKColors.Yellow;

					using SKPaint crossBorder = new SKPaint();
					crossBorder.IsStroke = true;
					crossBorder.StrokeWidth = 2;

					using SKPaint fill = new SKPaint();
					fill.IsStroke = false;
					fill.Color = SKColor.Parse("40FFFF00");

					int px, py;
					int crossSize = 8;

					view.scale(lon, lat, out px, out py);

					// draw an accuracy circle
					int pixels = (int)view.meters2Pixels(uncertainty);
					// The accuracy circle radius is capped at 2000 px, so a poor fix such as 999.9
					// m at a high zoom does not draw an oversized circle.
					if (pixels > 2000) pixels = 2000;
					canvas.DrawCircle(px, py, pixels, fill);

					// and draw the location into it
					canvas.DrawCircle(px, py, 5, circleBorder);
					// The crosshair lines extend 2 px past the ring of radius crossSize.
					canvas.DrawCircle(px, py, crossSize, crossBorder);
					canvas.DrawLine(px - crossSize - 2, py, px + crossSize + 2, py, crossBorder);
					canvas.DrawLine(px, py - crossSize - 2, px, py + crossSize + 2, crossBorder);
				}
			}
		}

        public bool hasLocation()
		{
			// The point 0,0 is used as "no position" because Clear resets lat/lon to it. A real
			// fix at exactly 0,0 would never be drawn.
			if (lat == 0 && lon == 0) {
				return false;
			}
			return true;
		}

		public void Clear()
		{
			// set location as not found
			lat = 0;
			lon = 0;
			elev = 0;
			// A large uncertainty marks the fix as poor until a real accuracy arrives, so hasFix
			// with a limit below 999.9 m stays false.
			uncertainty = 999.9;
			hdop = "";
			metadata = "";
			qualityOfFix = "";
			timeOfFix = DateTime.MinValue;
			following = false;
			zoomToNextFix = false;
			suppressFollow = false;
			lastError = "";
		}

		public void createBluetoothInterface()
		{
			if (m_btDevice == null) {
				m_btDevice = DependencyService.Get<BtGpsDevice>();
			}
		}
	}
}
