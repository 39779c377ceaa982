/*
 * Runs two independent periodic jobs over one location provider. A tracking timer reports the
 * provider's latest position through the LocationTracked event. A distance timer adds the
 * Haversine distance between consecutive positions to day and night totals, split by a
 * caller-supplied ratio for the elapsed interval, then writes the totals and the last sample to a
 * "measures" file. Init must run before either job starts, since it sets the provider, the ratio
 * delegate, the timer handlers and the restored totals; without a provider every tick logs and
 * returns.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Timers;

namespace VTCMobile_Core
{
    public static class LocationTracker
    {
        /// <summary>
        /// Set only by Init; both timers read it on every tick.
        /// </summary>
        private static IVtcLocationProvider LocationProvider = null;
        public delegate void LocationTrackedEvent(double latitude, double longitude);
        public static event LocationTrackedEvent LocationTracked = null;

        /// <summary>
        /// AutoReset true makes Elapsed repeat every interval until StopTracking.
        /// </summary>
        private static Timer TimerTracking = new Timer() { AutoReset = true, Interval = Settings.DriverPositionUpdateInterval };

        public delegate double? GetDayNightRatioDelegate(DateTimeOffset? dateTime1, DateTimeOffset? dateTime2);
        /// <summary>
        /// Its result is used as the day share of the distance covered between two sample times;
        /// night gets 1 minus it, and null puts the whole distance into day.
        /// </summary>
        private static GetDayNightRatioDelegate GetDayNightRatio = null;

        private static Timer TimerDistance = new Timer() { AutoReset = true, Interval = Settings.DistanceMeasureInterval };
        /// <summary>
        /// Last sampled position and time; null until the first sample, and each later sample
        /// measures from them.
        /// </summary>
        private static double? LastLatitude = null;
        private static double? LastLongitude = null;
        /// <summary>
        /// Totals in kilometres, exposed in metres by GetDistanceDay and GetDistanceNight.
        /// </summary>
        private static double DistanceDay = 0;
        private static double DistanceNight = 0;
        private static DateTimeOffset? LastDate = null;

        private static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "measures");

        /// <summary>
        /// Call once: each call subscribes the Elapsed handlers again, so a second call would run
        /// every tick twice. It also reloads the saved measures, replacing the in-memory totals.
        /// </summary>
        public static void Init(IVtcLocationProvider locationProvider, GetDayNightRatioDelegate getDayNightRatio)
        {
            LocationProvider = locationProvider;
            InitLocationTracking();
            InitDistanceMeasurement(getDayNightRatio);
        }

        public static void StartTracking()
        {
            TimerTracking.Start();
            // Reports a position right away instead of waiting one full interval for the first
            // tick.
            TimerTrackingElapsed();
        }

        public static void StopTracking()
        {
            TimerTracking.Stop();
        }

        private static void InitLocationTracking()
        {
            TimerTracking.Elapsed += TimerTrackingElapsedHandler;
        }

        private static void TimerTrackingElapsedHandler(object sender, ElapsedEventArgs e)
        {
            TimerTrackingElapsed();
        }

        private static void TimerTrackingElapsed()
        {
            if (LocationProvider == null)
            {
                Console.WriteLine("LocationTracker.TimerTrackingElapsed ERROR LocationProvider is null");
                return;
            }

            var currentLocation = LocationProvider.GetLastUserLocation();
            if (currentLocation == null)
            {
                Console.WriteLine("LocationTracker.TimerTrackingElapsed ERROR LocationProvider.GetLastUserLocation() is null");
                return;
            }

            var currentLatitude = currentLocation.Latitude;
            var currentLongitude = currentLocation.Longitude;

            if (LocationTracked != null)
            {
                LocationTracked(currentLatitude, currentLongitude);
            }
        }

        /// <summary>
        /// Zeroes the totals and forgets the last position and time, then persists that so a later
        /// load does not restore the old totals; a running distance timer keeps running.
        /// </summary>
        public static void ResetDistanceMeasurement()
        {
            LastLatitude = null;
            LastLongitude = null;
            DistanceDay = 0;
            DistanceNight = 0;
            LastDate = null;

            SaveMeasures();
        }

        public static void ResumeDistanceMeasurement()
        {
            TimerDistance.Start();
            // Takes a sample immediately; if a position was restored from the file, this first
            // sample measures from it.
            TimerDistanceElapsed();
        }

        public static void StopDistanceMeasurement()
        {
            TimerDistance.Stop();
            // A final sample after stopping counts the distance up to now and saves it.
            TimerDistanceElapsed();
        }

        public static int GetDistanceDay()
        {
            // Kilometres to whole metres, truncated: 12.3456 km becomes 12345.
            return (int) (DistanceDay * 1000);
        }

        public static int GetDistanceNight()
        {
            return (int) (DistanceNight * 1000);
        }

        /// <summary>
        /// Only removes the file; the in-memory totals and last position stay until reset or
        /// reloaded.
        /// </summary>
        public static void DeleteSavedMeasures()
        {
            try
            {
                File.Delete(FilePath);
            }
            catch (Exception e)
            {
                Console.WriteLine("LocationTracker.DeleteSavedMeasures ERROR : " + e.Message);
            }
        }

        private static void InitDistanceMeasurement(GetDayNightRatioDelegate getDayNightRatio)
        {
            GetDayNightRatio = getDayNightRatio;
            TimerDistance.Elapsed += TimerDistanceElapsedHandler;
            LoadSavedMeasures();
        }

        private static void SaveMeasures()
        {
            DeleteSavedMeasures();
            try
            {
                // Five lines in fixed order: day km, night km, latitude, longitude and LastDate
                // ticks. A missing value is written as an empty line, which LoadSavedMeasures
                // leaves as null.
                var data = new string [] {
                    DistanceDay.ToString(),
                    DistanceNight.ToString(),
                    LastLatitude.HasValue ? LastLatitude.ToString() : null,
                    LastLongitude.HasValue ? LastLongitude.ToString() : null,
                    LastDate.HasValue ? LastDate.Value.Ticks.ToString() : null
                };
                File.WriteAllLines(FilePath, data);
                Console.WriteLine("LocationTracker.SaveMeasures wrote to : " + FilePath);
                Console.WriteLine("LocationTracker.SaveMeasures " + string.Join(", ", data));
            }
            catch (Exception e)
            {
                Console.WriteLine("LocationTracker.SaveMeasures ERROR : " + e.Message);
            }
        }

        private static void LoadSavedMeasures()
        {
            try
            {
                // Defaults are set before reading, so a missing file, which throws in
                // ReadAllLines, leaves zero totals and no last sample.
                DistanceDay = 0;
                DistanceNight = 0;
                LastLatitude = null;
                LastLongitude = null;
                LastDate = null;

                var data = File.ReadAllLines(FilePath);
                // TryParse writes 0 when parsing fails, so an unreadable total becomes zero.
                if (data.Length > 0) double.TryParse(data[0], out DistanceDay);
                if (data.Length > 1) double.TryParse(data[1], out DistanceNight);
                double latitude = 0;
                if (data.Length > 2 && double.TryParse(data[2], out latitude)) LastLatitude = latitude;
                double longitude = 0;
                if (data.Length > 3 && double.TryParse(data[3], out longitude)) LastLongitude = longitude;
                long dateTicks;
                // The ticks are rebuilt as a DateTime and implicitly converted to DateTimeOffset
                // for LastDate.
                if (data.Length > 4 && long.TryParse(data[4], out dateTicks)) LastDate = new DateTime(dateTicks);
            }
            catch (Exception e)
            {
                Console.WriteLine("LocationTracker.LoadSavedMeasures ERROR : " + e.Message);
            }
            Console.WriteLine("LocationTracker.LoadSavedMeasures DistanceDay " + DistanceDay);
            Console.WriteLine("LocationTracker.LoadSavedMeasures DistanceNight " + DistanceNight);
            Console.WriteLine("LocationTracker.LoadSavedMeasures LastLatitude: " + LastLatitude);
            Console.WriteLine("LocationTracker.LoadSavedMeasures LastLongitude: " + LastLongitude);
            Console.WriteLine("LocationTracker.LoadSavedMeasures LastDate: " + LastDate);
        }

        private static void TimerDistanceElapsedHandler(object sender, ElapsedEventArgs e)
        {
            TimerDistanceElapsed();
        }

        private static void TimerDistanceElapsed()
        {
            // Timestamp
            var currentDate = DateTimeOffset.Now;

            // Day Night ratio
            double? ratioDay = GetDayNightRatio != null && LastDate != null ? GetDayNightRatio(LastDate, currentDate) : null;

            // Timestamp update
            LastDate = currentDate;

            if (LocationProvider == null)
            {
                Console.WriteLine("LocationTracker.TimerDistanceElapsed ERROR LocationProvider is null");
                return;
            }

            var currentLocation = LocationProvider.GetLastUserLocation();
            if (currentLocation == null)
            {
                Console.WriteLine("LocationTracker.TimerDistanceElapsed ERROR LocationProvider.GetLastUserLocation() is null");
                return;
            }

            var currentLatitude = currentLocation.Latitude;
            var currentLongitude = currentLocation.Longitude;

            // Current location
            if (LastLatitude != null && LastLongitude != null)   // Count
            {
                Position previousPosition = new Position();
                previousPosition.Latitude = LastLatitude.Value;
                previousPosition.Longitude = LastLongitude.Value;
                Position currentPosition = new Position();
                currentPosition.Latitude = currentLatitude;
                currentPosition.Longitude = currentLongitude;
                // Distance in kilometres between the previous and the current fix.
                var distanceMeasured = Haversine.Distance(previousPosition, currentPosition, DistanceType.Kilometers);
                // Example: 2 km with a day ratio of 0.25 adds 0.5 km to day and 1.5 km to night;
                // with no ratio, all 2 km go to day.
                DistanceDay += distanceMeasured * (ratioDay ?? 1);
                DistanceNight += distanceMeasured * (1 - (ratioDay ?? 1));
            }

            LastLatitude = currentLatitude;
            LastLongitude = currentLongitude;

            Console.WriteLine("LocationTracker.TimerDistanceElapsed DistanceDay " + DistanceDay);
            Console.WriteLine("LocationTracker.TimerDistanceElapsed DistanceNight " + DistanceNight);
            Console.WriteLine("LocationTracker.TimerDistanceElapsed LastLatitude: " + LastLatitude);
            Console.WriteLine("LocationTracker.TimerDistanceElapsed LastLongitude: " + LastLongitude);
            Console.WriteLine("LocationTracker.TimerDistanceElapsed LastDate: " + LastDate);

            // Persisted after every sample that found a position, so the totals survive a restart
            // up to the last such tick.
            SaveMeasures();
        }
    }
}
