/*
 * Runs the example customer life cycle once: two inserts, a reload and update of the first
 * customer, a listing, a count and the XML, then a delete warning and two deletes of the second
 * customer. A separate object does the reads, so what is printed comes from the database rather
 * than from the objects that were saved.
 */
using System;
using System.Data;
using System.Diagnostics;

namespace Velviro.DataAccess.Examples
{
    /// <summary>
    /// Stores, reads, lists and deletes customers through SQL Server (or its stand-in), with the
    /// SQL and the Trace output of the library logged at debug level to the console.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Reads the log4net section of the application config, so it runs before any logging.
            log4net.Config.XmlConfigurator.Configure();
            Trace.Listeners.Add(new TextWriterTraceListener(Logger.LogWriter));

            var ann = new Customer();
            ann.AddNew();
            ann.Name = "Ann";
            ann.Email = "ann@example.com";
            ann.Joined = new DateTime(2024, 3, 1);
            Console.WriteLine("Added Ann with ID " + ann.Save());

            var bob = new Customer();
            bob.AddNew();
            bob.Name = "Bob";
            // Bob has no email or join date, so both reach AddCustomer as DBNull.Value.
            bob.Active = false;
            Console.WriteLine("Added Bob with ID " + bob.Save());

            var customer = new Customer();
            Console.WriteLine("Retrieve(" + ann.ID + "): " + customer.Retrieve(ann.ID) + ", " + customer.Name + " <" + customer.Email + ">, joined " + customer.Joined);
            customer.Email = "ann@example.org";
            // The reload that follows prints the email as stored, confirming the update reached
            // the row.
            customer.Save();
            customer.Retrieve(ann.ID);
            Console.WriteLine("Updated: " + customer.Name + " <" + customer.Email + ">");

            foreach (DataRow row in customer.GetAll().Tables[0].Rows)
                Console.WriteLine("Customer " + row["ID"] + ": " + row["Name"] + ", active " + row["Active"].ToBool(false, true));
            Console.WriteLine("Count: " + customer.Count());
            Console.WriteLine("XML: " + customer.ToXml());

            Console.WriteLine("DeleteWarning(" + bob.ID + "): " + customer.DeleteWarning(bob.ID));
            Console.WriteLine("Delete(" + bob.ID + "): " + customer.Delete(bob.ID));
            // The row is already gone here; the tests expect false from this call.
            Console.WriteLine("Delete(" + bob.ID + ") again: " + customer.Delete(bob.ID));
            Console.WriteLine("Count: " + customer.Count());
        }
    }
}
