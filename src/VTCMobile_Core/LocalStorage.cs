/*
 * Keeps the app's records in one SQLite file through a single shared sqlite-net connection. Init
 * opens that connection, and every other method uses it, so Init must run first. Records are
 * stored flat: a trip order or driver holds *_fk columns with the LocalId of related rows. The
 * write methods save each related object first and copy its key, and the read methods look those
 * keys up and attach the objects again. Every method catches all exceptions and only writes them
 * to the console, so a failure shows up only as a null result or a skipped write.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VTCMobile_Core
{
    public static class LocalStorage
    {
        /// <summary>
        /// Shared connection for all methods. It is null until Init opens the file, and while it is
        /// null every call below throws inside its own try and ends in the catch.
        /// </summary>
        static SQLite.SQLiteConnection db = null;

        /// <summary>
        /// Opens or creates localstorage.db inside the given folder and makes sure each of the nine
        /// tables exists. If opening fails, the exception is only logged and the field keeps its
        /// earlier value. On a first call this means later reads return null and writes do nothing.
        /// </summary>
        public static void Init(string folder)
        {
            try
            {
                var path = System.IO.Path.Combine(folder, "localstorage.db");
                // Create lets the file be made on first run, and FullMutex puts SQLite in
                // serialized mode so this one connection can be used from several threads.
                db = new SQLite.SQLiteConnection(path,
                              SQLite.SQLiteOpenFlags.Create |
                              SQLite.SQLiteOpenFlags.ReadWrite |
                              SQLite.SQLiteOpenFlags.FullMutex, false);

                // CreateTable only creates a table when it is missing, so calling Init on an
                // existing file keeps its rows. These nine types are the same ones
                // DeleteEverything clears, so a new stored type belongs in both lists.
                db.CreateTable<Traveler>();
                db.CreateTable<Driver>();
                db.CreateTable<Vehicle>();
                db.CreateTable<VehicleCategory>();
                db.CreateTable<TripOrder>();
                db.CreateTable<ValidationDriver>();
                db.CreateTable<ValidationTraveler>();
                db.CreateTable<AlternativePaymentRequest>();
                db.CreateTable<PricingParameters>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.Init ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up a category by primary key. Find gives null when no row has that key, and a
        /// thrown error also gives null, so callers cannot tell the two cases apart.
        /// </summary>
        public static VehicleCategory FetchVehicleCategory(int id)
        {
            try
            {
                return db.Find<VehicleCategory>(id);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.FetchVehicleCategory ERROR: " + ex.Message);
                return null;
            }
        }

        public static Traveler FetchTraveler()
        {
            try
            {
                // Treats the table as holding the current traveler: the first row is returned with
                // no ordering, and an empty table gives null.
                return db.Table<Traveler>().FirstOrDefault();
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.FetchTraveler ERROR: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// With an id, the driver is found by primary key; without one, the first row is taken, as
        /// FetchTraveler does for travelers. The stored row holds only Vehicle_fk, so the vehicle
        /// object is looked up and attached here.
        /// </summary>
        public static Driver FetchDriver(int? id = null)
        {
            try
            {

                Driver result = null;

                if (id.HasValue)
                {
                    result = db.Find<Driver>(id);
                }
                else
                {
                    result = db.Table<Driver>().FirstOrDefault();
                }

                if (result != null)
                {
                    if (result.Vehicle_fk.HasValue)
                    {
                        Vehicle v = db.Find<Vehicle>(result.Vehicle_fk);

                        // If the key points at a vehicle row that no longer exists, Vehicle is
                        // left as loaded and the read still succeeds.
                        if (v != null)
                            result.Vehicle = v;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.FetchDriver ERROR: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns every trip order sorted by Date ascending, each with its pricing, requested
        /// category, driver and traveler attached from their *_fk columns. An empty table gives an
        /// empty list, but any error gives null, so callers must handle both. Each order costs one
        /// lookup per set key, plus one more for its driver's vehicle: three orders with all four
        /// keys and driver vehicles make fifteen extra queries.
        /// </summary>
        public static List<TripOrder> FetchTripOrders()
        {
            try
            {
                var query = db.Table<TripOrder>().OrderBy(o => o.Date);

                List<TripOrder> result = new List<TripOrder>();

                if (query != null)
                {
                    foreach (var order in query)
                    {
                        if (order == null)
                            continue;//Safe coding against null records in database

                        if (order.Pricing_fk.HasValue)
                        {
                            // Pricing and traveler use Find directly, so an error here aborts the
                            // whole list and returns null. Category and driver go through the
                            // guarded fetch methods, so a failure there only leaves that property
                            // unset.
                            PricingParameters p = db.Find<PricingParameters>(order.Pricing_fk);
                            if (p != null)
                                order.Pricing = p;
                        }

                        if (order.RequestedVehicleCategory_fk.HasValue)
                        {
                            VehicleCategory vc = FetchVehicleCategory(order.RequestedVehicleCategory_fk.Value);
                            if (vc != null)
                                order.RequestedVehicleCategory = vc;
                        }

                        if (order.Driver_fk.HasValue)
                        {
                            // FetchDriver also attaches the driver's vehicle, so the order gets
                            // the full driver graph as InsertOrReplace(Driver) stored it.
                            Driver d = FetchDriver(order.Driver_fk);
                            if (d != null)
                                order.Driver = d;
                        }

                        if (order.Traveler_fk.HasValue)
                        {
                            Traveler t = db.Find<Traveler>(order.Traveler_fk);
                            if (t != null)
                                order.Traveler = t;
                        }

                        // Runs after all links are attached and before the order joins the list.
                        // It is the read-side counterpart of the UpdateDateTimeOffsets call made
                        // when the order was written.
                        order.ApplyDateTimeOffsets();

                        result.Add(order);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.FetchTripOrders ERROR: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads all driver validations in table order, with no sorting and no linked objects. An
        /// empty table gives an empty list, and an error gives null.
        /// </summary>
        public static List<ValidationDriver> FetchValidationsDriver()
        {
            try
            {
                var query = db.Table<ValidationDriver>();

                List<ValidationDriver> result = new List<ValidationDriver>();

                if (query != null)
                {
                    foreach (var validation in query)
                    {
                        if (validation == null)
                            continue;//Safe coding against null records in database

                        validation.ApplyDateTimeOffsets();

                        result.Add(validation);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.FetchValidationsDriver ERROR: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same pattern as FetchValidationsDriver, applied to traveler validations.
        /// </summary>
        public static List<ValidationTraveler> FetchValidationsTraveler()
        {
            try
            {
                var query = db.Table<ValidationTraveler>();

                List<ValidationTraveler> result = new List<ValidationTraveler>();

                if (query != null)
                {
                    foreach (var validation in query)
                    {
                        if (validation == null)
                            continue;//Safe coding against null records in database

                        validation.ApplyDateTimeOffsets();

                        result.Add(validation);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.FetchValidationsTraveler ERROR: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same pattern for alternative payment requests: every row, unsorted, with
        /// ApplyDateTimeOffsets run on each before it is returned.
        /// </summary>
        public static List<AlternativePaymentRequest> FetchPaymentRequests()
        {
            try
            {
                var query = db.Table<AlternativePaymentRequest>();

                List<AlternativePaymentRequest> result = new List<AlternativePaymentRequest>();

                if (query != null)
                {
                    foreach (var request in query)
                    {
                        if (request == null)
                            continue;//Safe coding against null records in database

                        request.ApplyDateTimeOffsets();

                        result.Add(request);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.FetchPaymentRequests ERROR: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes by primary key: a row with the same key is replaced, otherwise a new row is
        /// added. A null traveler ends in the catch and is only logged.
        /// </summary>
        public static void InsertOrReplace(Traveler traveler)
        {
            try
            {
                db.InsertOrReplace(traveler);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.InsertOrReplace(Traveler) ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the vehicle before the driver so its LocalId can be stored in Vehicle_fk. A driver
        /// without a vehicle has Vehicle_fk cleared, which drops any link saved earlier. The
        /// vehicle overload catches its own errors, so a failed vehicle write does not stop the
        /// driver write.
        /// </summary>
        public static void InsertOrReplace(Driver driver)
        {
            try
            {
                if (driver.Vehicle != null)
                {
                    InsertOrReplace(driver.Vehicle);

                    driver.Vehicle_fk = driver.Vehicle.LocalId;
                }
                else
                    driver.Vehicle_fk = null;
                db.InsertOrReplace(driver);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.InsertOrReplace(Driver) ERROR: " + ex.Message);
            }
        }

        public static void InsertOrReplace(Vehicle vehicle)
        {
            try
            {
                db.InsertOrReplace(vehicle);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.InsertOrReplace(Vehicle) ERROR: " + ex.Message);
            }
        }

        public static void InsertOrReplace(VehicleCategory category)
        {
            try
            {
                db.InsertOrReplace(category);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.InsertOrReplace(VehicleCategory) ERROR: " + ex.Message);
            }
        }

        public static void InsertOrReplace(PricingParameters pricing)
        {
            try
            {
                db.InsertOrReplace(pricing);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.InsertOrReplace(PricingParameters) ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves each linked object through its own overload first, then copies its LocalId into
        /// the matching key; a null link clears that key. Writing the driver this way also saves
        /// the driver's vehicle, so one call stores the whole graph.
        /// </summary>
        public static void InsertOrReplace(TripOrder order)
        {
            try
            {
                if (order.Traveler != null)
                {
                    InsertOrReplace(order.Traveler);

                    order.Traveler_fk = order.Traveler.LocalId;
                }
                else
                    order.Traveler_fk = null;

                if (order.Driver != null)
                {
                    InsertOrReplace(order.Driver);

                    order.Driver_fk = order.Driver.LocalId;
                }
                else
                    order.Driver_fk = null;

                if (order.RequestedVehicleCategory != null)
                {
                    InsertOrReplace(order.RequestedVehicleCategory);

                    order.RequestedVehicleCategory_fk = order.RequestedVehicleCategory.LocalId;
                }
                else
                    order.RequestedVehicleCategory_fk = null;

                if (order.Pricing != null)
                {
                    InsertOrReplace(order.Pricing);

                    order.Pricing_fk = order.Pricing.LocalId;
                }
                else
                    order.Pricing_fk = null;

                // Runs before any row is written. It is the write-side counterpart of the
                // ApplyDateTimeOffsets call in FetchTripOrders.
                order.UpdateDateTimeOffsets();

                // An order is matched to its older copies by RemoteId, not by its local key, so
                // every row sharing this RemoteId is removed before the new row is written.
                // Without this step a second copy of the same trip would survive, because
                // InsertOrReplace only replaces a row with the same primary key. An order with no
                // RemoteId matches no other row, so other orders not yet sent are kept.
                var oldVersions = db.Table<TripOrder>().Where(o => o.RemoteId == order.RemoteId && o.RemoteId != null)
                          .ToList();

                foreach (var v in oldVersions)
                {
                    db.Delete(v);
                }

                // If an old copy had the same LocalId as this order, it was already deleted above,
                // so this call then inserts rather than replaces.
                db.InsertOrReplace(order);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.InsertOrReplace(TripOrder) ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Validation and payment request writes only prepare their date-time values and then write
        /// by primary key. They have no linked rows and no RemoteId matching.
        /// </summary>
        public static void InsertOrReplace(ValidationDriver validation)
        {
            try
            {
                validation.UpdateDateTimeOffsets();
                db.InsertOrReplace(validation);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.InsertOrReplace(ValidationDriver) ERROR: " + ex.Message);
            }
        }

        public static void InsertOrReplace(ValidationTraveler validation)
        {
            try
            {
                validation.UpdateDateTimeOffsets();
                db.InsertOrReplace(validation);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.InsertOrReplace(ValidationTraveler) ERROR: " + ex.Message);
            }
        }

        public static void InsertOrReplace(AlternativePaymentRequest request)
        {
            try
            {
                request.UpdateDateTimeOffsets();
                db.InsertOrReplace(request);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.InsertOrReplace(AlternativePaymentRequest) ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the order row by primary key. The traveler, driver, category and pricing rows it
        /// links to stay in their tables.
        /// </summary>
        public static void Delete(TripOrder order)
        {
            try
            {
                db.Delete(order);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.Delete(TripOrder) ERROR: " + ex.Message);
            }
        }

        public static void Delete(ValidationDriver validation)
        {
            try
            {
                db.Delete(validation);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.Delete(ValidationDriver) ERROR: " + ex.Message);
            }
        }

        public static void Delete(ValidationTraveler validation)
        {
            try
            {
                db.Delete(validation);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.Delete(ValidationTraveler) ERROR: " + ex.Message);
            }
        }

        public static void Delete(AlternativePaymentRequest request)
        {
            try
            {
                db.Delete(request);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.Delete(AlternativePaymentRequest) ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Empties all nine tables created by Init but keeps the tables themselves, so new rows can
        /// be written without calling Init again. The deletes do not run in one transaction: if one
        /// throws, the tables after it keep their rows.
        /// </summary>
        public static void DeleteEverything()
        {
            try
            {
                db.DeleteAll<Traveler>();
                db.DeleteAll<Driver>();
                db.DeleteAll<Vehicle>();
                db.DeleteAll<VehicleCategory>();
                db.DeleteAll<TripOrder>();
                db.DeleteAll<ValidationDriver>();
                db.DeleteAll<ValidationTraveler>();
                db.DeleteAll<AlternativePaymentRequest>();
                db.DeleteAll<PricingParameters>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("LocalStorage.DeleteEverything ERROR: " + ex.Message);
            }
        }
    }
}
