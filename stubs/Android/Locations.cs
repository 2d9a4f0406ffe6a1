// Stand-in of Android's location service: one GPS provider that the device host switches on and off
// and feeds with fixes; distance and bearing between fixes on the earth's sphere.
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Locations
{
    public enum Accuracy { NoRequirement, Fine, Coarse }
    public enum Availability { OutOfService, TemporarilyUnavailable, Available }

    public class Criteria
    {
        public Accuracy Accuracy { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class Location
    {
        private const double EarthRadius = 6371008.8;
        public string Provider;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>Direction of travel, degrees clockwise from north.</summary>
        public float Bearing { get; set; }
        public float Accuracy { get; set; }

        public Location(string provider) { Provider = provider; }

        private static double Rad(double deg) => deg * Math.PI / 180;

        /// <summary>Great-circle distance in metres.</summary>
        public float DistanceTo(Location to)
        {
            double dLat = Rad(to.Latitude - Latitude), dLon = Rad(to.Longitude - Longitude);
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad(Latitude)) * Math.Cos(Rad(to.Latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
            return (float)(2 * EarthRadius * Math.Asin(Math.Sqrt(a)));
        }

        /// <summary>Initial bearing toward the other location, degrees east of north in -180..180.</summary>
        public float BearingTo(Location to)
        {
            double dLon = Rad(to.Longitude - Longitude);
            double y = Math.Sin(dLon) * Math.Cos(Rad(to.Latitude));
            double x = Math.Cos(Rad(Latitude)) * Math.Sin(Rad(to.Latitude)) - Math.Sin(Rad(Latitude)) * Math.Cos(Rad(to.Latitude)) * Math.Cos(dLon);
            return (float)(Math.Atan2(y, x) * 180 / Math.PI);
        }
    }

    public class LocationManager
    {
        public const string GpsProvider = "gps";
        /// <summary>The device's location service.</summary>
        public static readonly LocationManager Device = new LocationManager();
        public bool GpsEnabled = true;
        private readonly List<ILocationListener> _listeners = new List<ILocationListener>();

        public IList<string> GetProviders(Criteria criteria, bool enabledOnly) =>
            GpsEnabled || !enabledOnly ? new List<string> { GpsProvider } : new List<string>();

        /// <summary>A listener already registered is registered once.</summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            if (provider != GpsProvider) throw new ArgumentException("unknown provider: «" + provider + "»");
            if (!_listeners.Contains(listener)) _listeners.Add(listener);
        }

        public void RemoveUpdates(ILocationListener listener) => _listeners.Remove(listener);

        /// <summary>A fix from the provider, delivered to the listeners while it is enabled.</summary>
        public void Fix(Location fix)
        {
            if (!GpsEnabled) return;
            foreach (ILocationListener l in _listeners.ToArray()) l.OnLocationChanged(fix);
        }

        public void Switch(bool on)
        {
            GpsEnabled = on;
            foreach (ILocationListener l in _listeners.ToArray())
                if (on) l.OnProviderEnabled(GpsProvider); else l.OnProviderDisabled(GpsProvider);
        }
    }
}
