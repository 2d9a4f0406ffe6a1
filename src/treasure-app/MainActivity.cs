/*
 * A treasure-hunt navigator. At startup it probes the server's test endpoint and shows a
 * diagnostics line. When the user submits a code, it fetches encoded target coordinates and
 * switches to a navigation layout. From then on, each location fix rotates an arrow toward the
 * target and shows the remaining distance. The static fields _currentLocation, _desiredLocation
 * and alreadyStarted outlive a recreated activity, so a recreated instance skips the code screen
 * and goes straight to navigation. Location updates are requested on create and resume and removed
 * on pause; errors surface as toasts or as a non-cancelable dialog that ends the process.
 */
using System;
using System.Net;
using System.IO;
using System.Json;
using System.Collections.Generic;
using System.Linq;
using Plugin.CurrentActivity;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Locations;

namespace treasure
{
    [Activity(Label = "WhereTheFuckIsThat", MainLauncher = true)]
    public class MainActivity : Activity, ILocationListener
    {
        const string url = "http://treasure-hunt.example/treasure/";
        /// <summary>
        /// Subtracted from both coordinate values the server returns to obtain the target position.
        /// </summary>
        const float predefinedKey = 0.1513f;
        /// <summary>
        /// Static so the last fix and the fetched target survive activity recreation; OnCreate
        /// redraws from _currentLocation when alreadyStarted is set.
        /// </summary>
        private static Location _currentLocation;
        private static Location _desiredLocation;
        LocationManager _locationManager;
        string _locationProvider;
        TextView _locationArrow;
        TextView _deviceInfo;
        TextView _locationInfo;

        /// <summary>
        /// Result of TestConnectivity, embedded in the diagnostics text.
        /// </summary>
        string _connectivityTest;
        /// <summary>
        /// GPS status text, combined into whichever status line is currently shown.
        /// </summary>
        string gpsTest;
        static Android.Locations.Availability serviceTest;

        EditText _secretText;
        /// <summary>
        /// Per-instance switch that makes OnLocationChanged draw on the navigation views instead of
        /// the diagnostics view; the static alreadyStarted instead chooses the OnCreate path.
        /// </summary>
        bool startedSearch;
        static bool alreadyStarted;



        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // After a successful search, a recreated activity rebuilds the navigation layout and
            // immediately redraws the last stored fix against the target kept in the static
            // _desiredLocation.
            if (alreadyStarted)
            {
                startProcess();
                InitializeLocationManager();
                OnLocationChanged(_currentLocation);
            }
            else
            {

  

            SetContentView(Resource.Layout.Main);

            _deviceInfo = FindViewById<TextView>(Resource.Id.deviceInfo);
            _secretText = FindViewById<EditText>(Resource.Id.secretText);
            Button btn = FindViewById<Button>(Resource.Id.startAll);
            

            // Navigation starts only when FetchLoc returns true, meaning the server answered "OK"
            // and the target coordinates were stored.
            btn.Click += delegate {
                if (FetchLoc(_secretText.Text))
                    startProcess();
            };


            // Blocks until the server answers; on failure it also raises the dialog whose button
            // kills the process.
            _connectivityTest = TestConnectivity();
            _deviceInfo.Text = $"Диагностика: Ждем данных от GPS,  Связь: {_connectivityTest}";

            // The target must exist before any fix arrives, because OnLocationChanged measures
            // bearing and distance against it.
            _desiredLocation = new Location("ext");

            InitializeLocationManager();
            }
            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);



        }

        /// <summary>
        /// Shows a modal, non-cancelable alert whose only button terminates the process, so it is
        /// used where the app cannot continue.
        /// </summary>
        public void MessageBox(string MyMessage)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Э");
            alert.SetMessage(MyMessage);
            alert.SetCancelable(false);


            alert.SetPositiveButton("Ну ок", (d, e) =>
            {
                Android.OS.Process.KillProcess(Android.OS.Process.MyPid());

            });

            Dialog dialog = alert.Create();
            dialog.Show();

        }

        private void startProcess()
        {
            // alreadyStarted sends a recreated activity straight back to this screen;
            // startedSearch routes later fixes to the arrow and status views found below.
            alreadyStarted = true;
            startedSearch = true;
            SetContentView(Resource.Layout.Navi);
            _locationArrow = FindViewById<TextView>(Resource.Id.location);
            _locationInfo = FindViewById<TextView>(Resource.Id.status);

            _locationArrow.Text = "⬆";


            _locationInfo.Text = "Ждем данных от GPS...";
        }


        private void InitializeLocationManager()
        {
            // Chooses the first enabled provider with fine accuracy and subscribes with zero
            // minimum time and distance, so every fix the provider reports is delivered.
            _locationManager = (LocationManager)GetSystemService(LocationService);

            Criteria criteriaForLocationService = new Criteria
            {
                Accuracy = Accuracy.Fine
            };
            IList<string> acceptableLocationProviders = _locationManager.GetProviders(criteriaForLocationService, true);

            if (acceptableLocationProviders.Any())
            {
                _locationProvider = acceptableLocationProviders.First();
                _locationManager.RequestLocationUpdates(_locationProvider, 0, 0, this);
            }
            else
            {
                // With no provider, a null fix is pushed through OnLocationChanged so the GPS
                // warning is written before the fatal dialog appears.
                _locationProvider = string.Empty;
                gpsTest = "GPS отключен :(";
                OnLocationChanged(null);
                MessageBox("Не удалось инициализировать GPS! Проверьте что он включен и перезапустите приложение!");

            }

        }

        /// <summary>
        /// Stores the fix and updates whichever screen is active: the diagnostics line before a
        /// search, the arrow and distance after. A null fix hides the arrow, or writes the warning
        /// into the diagnostics line.
        /// </summary>
        public void OnLocationChanged(Location location)
        {
            _currentLocation = location;
            if (_currentLocation == null)
            {
                if (startedSearch)
                {
                    if (this._locationArrow != null)
                        _locationArrow.Visibility = Android.Views.ViewStates.Invisible;
                    gpsTest = "Нет данных от GPS! Проверьте, он вообще включен?";
                }
                else
                {
                    gpsTest = "Нет данных от GPS! Проверьте, он вообще включен?";
                    if (this._deviceInfo != null)
                        _deviceInfo.Text = $"Диагностика:  {gpsTest}, Связь: {_connectivityTest}";
                }


            }
            else
            {
                gpsTest = $"Точность: {_currentLocation.Accuracy:f1}";
                if (startedSearch)
                {
                    _locationArrow.Visibility = Android.Views.ViewStates.Visible;

                    // The bearing to the target minus the device's direction of travel gives the
                    // arrow's angle relative to motion, and negative results are wrapped into
                    // 0–360. For example, with the target at 30° and movement at 90°, 30 − 90 =
                    // −60 becomes 300, so the arrow points left of travel.
                    var heading = _currentLocation.BearingTo(_desiredLocation) - _currentLocation.Bearing;
                    if (heading < 0)
                        heading = 360 + heading;
                    _locationArrow.Rotation = heading;

                    // DistanceTo returns meters; dividing by 1000 shows kilometres to two
                    // decimals, so 1534 m is shown as 1.53 km.
                    _locationInfo.Text = $"Расстояние до цели: {_currentLocation.DistanceTo(_desiredLocation) / 1000:f2} км. \n {gpsTest}";
                }
                else
                    _deviceInfo.Text = $"Диагностика GPS: {gpsTest}, связь: {_connectivityTest}";

            }
        }

        public void OnProviderDisabled(string provider) { }

        public void OnProviderEnabled(string provider) { }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras)
        {
            // Keeps the latest provider status in the static serviceTest.
            serviceTest = status;
        }


        protected override void OnResume()
        {
            base.OnResume();
            // Re-resolves the provider and subscribes, then requests updates again for the same
            // listener. Any exception from that second request is caught and turned into the
            // GPS-off status text.
            InitializeLocationManager();

            try
            {
                _locationManager.RequestLocationUpdates(_locationProvider, 0, 0, this);
            }
            catch
            {
                gpsTest = "Кажется, GPS отключен!";
            }

            // Connectivity is re-tested on every resume, blocking until the server responds.
            _connectivityTest = TestConnectivity();
            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Stops location delivery while paused; OnResume subscribes again.
            _locationManager.RemoveUpdates(this);
            Window.ClearFlags(WindowManagerFlags.KeepScreenOn);

        }
        /// <summary>
        /// Requests the target for the entered code. It returns true only when the response's
        /// "result" is "OK" and both coordinates were written into _desiredLocation. Every other
        /// outcome shows a toast and returns false.
        /// </summary>
        bool FetchLoc(string key)
        {

            // The code is appended to the query string exactly as typed.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(url + "get?key=" + key));

            request.ContentType = "application/json";
            request.Method = "GET";
            try
            {

                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        try
                        {

                            // A missing field or a value of the wrong type makes the casts below
                            // throw, and the inner catch reports it like a connection error.
                            JsonValue jsonDoc = JsonObject.Load(stream);
                            var res = (string)(jsonDoc["result"]);

                            if (res != "OK")
                            {
                                Toast.MakeText(this.ApplicationContext, "Неправильно введен код!", ToastLength.Long).Show();
                                return false;
                            }

                            // "adec" holds the offset latitude and "gdec" the offset longitude.
                            // For example, an adec of 55.9 yields a latitude of about 55.7487.
                            var adecLat = (double)(jsonDoc["adec"]);
                            var gdecLon = (double)(jsonDoc["gdec"]);


                            var realLat = adecLat - predefinedKey;
                            var realLon = gdecLon - predefinedKey;
                            _desiredLocation.Latitude = realLat;
                            _desiredLocation.Longitude = realLon;

                          
                            Toast.MakeText(this.ApplicationContext, "Координаты получены!", ToastLength.Long).Show();
                            return true;
                        }
                        catch(Exception e)
                        {
                            Toast.MakeText(this.ApplicationContext, "Ошибка соединения: " + e.Message, ToastLength.Long).Show();
                            return false;
                        }

                    }



                }
            }
            catch (Exception e)
            {
                Toast.MakeText(this.ApplicationContext, "Ошибка соединения: " + e.Message, ToastLength.Long).Show();

                return false;
            }
        }

        /// <summary>
        /// Calls the test endpoint and returns its "heartbeat" string for display. On any error it
        /// shows the fatal dialog and returns an error message instead.
        /// </summary>
        string TestConnectivity()
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(url + "test"));

            request.ContentType = "application/json";
            request.Method = "GET";

           
            try
            {

                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        try
                        {

                            JsonValue jsonDoc = JsonObject.Load(stream);
                            var status = (string)jsonDoc["heartbeat"];

                            return status;


                        }
                        catch (Exception e)
                        {
                            MessageBox("Ошибка соединения: " + e.Message + " Проверьте соединение с интернетом и перезапустите приложение");
                            return "Ошибка, проверьте соединение с интернетом и перезапустите приложение";
                        }


                    }


                }
            }
            catch (Exception e)
            {
                MessageBox("Ошибка соединения: " + e.Message + " Проверьте соединение с интернетом и перезапустите приложение");

                return "Ошибка, проверьте соединение с интернетом и перезапустите приложение";

            }

        }
    }

}
