/*
 * Drives the example Customer through the data layer. One test takes a row from insert through
 * retrieve, update, delete warning and deletes, checking the object's state after each step. The
 * other checks that a Save that throws still leaves the object able to insert on the next Save.
 * Both belong to the StandIn collection, so xUnit does not run them in parallel with each other or
 * with other tests in that collection.
 */
using System;
using System.Data.SqlClient;
using Velviro.DataAccess.Examples;
using Xunit;

namespace Velviro.DataAccess.Tests
{
    [Collection("StandIn")]
    public class DataObjectTests
    {
        [Fact]
        public void A_record_is_inserted_retrieved_updated_and_deleted()
        {
            var customer = new Customer();
            customer.AddNew();
            customer.Name = "Ann";
            customer.Email = "ann@example.com";
            customer.Joined = new DateTime(2024, 3, 1);
            var id = customer.Save();
            Assert.True(id > 0);

            var loaded = new Customer();
            Assert.True(loaded.Retrieve(id));
            Assert.Equal((id, "Ann", "ann@example.com", true, (DateTime?)new DateTime(2024, 3, 1)), (loaded.ID, loaded.Name, loaded.Email, loaded.Active, loaded.Joined));
            loaded.Email = "ann@example.org";
            loaded.Active = false;
            Assert.Equal(id, loaded.Save());
            var reloaded = new Customer();
            reloaded.Retrieve(id);
            Assert.Equal(("ann@example.org", false), (reloaded.Email, reloaded.Active));

            Assert.Equal("This record will be permanently deleted.", reloaded.DeleteWarning(id));
            // Delete with no argument removes the loaded row, so the Delete(id) that follows must
            // return false.
            Assert.True(reloaded.Delete());
            Assert.False(reloaded.Delete(id));
            Assert.False(reloaded.Retrieve(id));
            // After a failed Retrieve the object must be back in its unsaved state, with ID -1 as
            // initializeVariables sets it.
            Assert.Equal((-1, null, false), (reloaded.ID, reloaded.Name, reloaded.Retrieved));
        }

        [Fact]
        public void Save_after_a_failed_insert_inserts_again()
        {
            var customer = new Customer();
            customer.AddNew();
            Assert.Throws<SqlException>(() => customer.Save()); // Name is required

            customer.Name = "Dora";
            // This Save must insert rather than update, which the positive ID and the successful
            // Retrieve confirm.
            var id = customer.Save();
            Assert.True(id > 0);
            Assert.True(new Customer().Retrieve(id));
        }
    }
}
