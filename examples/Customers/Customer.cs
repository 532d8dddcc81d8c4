/*
 * Maps one Customers row to typed properties and gives the inherited template the SQL for each
 * operation: every override names a stored procedure and builds its parameters. FieldParameters is
 * shared by insert and update, so both send the same four fields and a new field needs adding in
 * one place. Reading goes through GetCustomer's reader, whose columns loadVariables copies back
 * into the properties and _ID. GetAll, Count and ToXml run whole-table procedures and use no
 * loaded row.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Velviro.DataAccess.Examples
{
    /// <summary>
    /// One row of the Customers table, stored through the procedures in schema.sql.
    /// </summary>
    public class Customer : DataObject_Template
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public bool Active { get; set; }
        public DateTime? Joined { get; set; }

        public override void TestDatabaseVersion()
        {
            // The example's schema has no version to check.
        }

        /// <summary>
        /// Sets the state of an unsaved customer: _ID -1 is the same value addObject passes to
        /// GetInt32 and loadVariables passes to ToInt, and Active starts true, so a new customer is
        /// active unless set otherwise.
        /// </summary>
        protected override void initializeVariables()
        {
            _ID = -1;
            Name = null;
            Email = null;
            Active = true;
            Joined = null;
        }

        /// <summary>
        /// Null strings and dates go as DBNull.Value because SqlClient treats a parameter whose
        /// Value is null as not supplied, so the procedure would see a missing argument rather than
        /// NULL.
        /// </summary>
        private SqlParameter[] FieldParameters()
        {
            return new[]
            {
                new SqlParameter("@Name", (object)Name ?? DBNull.Value),
                new SqlParameter("@Email", (object)Email ?? DBNull.Value),
                new SqlParameter("@Active", Active),
                new SqlParameter("@Joined", ConvertNullableDateTimeToSqlDateTime(Joined))
            };
        }

        protected override int addObject()
        {
            return GetInt32(-1, "AddCustomer", FieldParameters());
        }

        protected override int updateObject()
        {
            // @ID comes first, then the same four field parameters as an insert, freshly built on
            // each call.
            return ExecuteNonQuery("UpdateCustomer", new[] { new SqlParameter("@ID", _ID) }.Concat(FieldParameters()).ToArray());
        }

        protected override int deleteObject(int objectID)
        {
            return ExecuteNonQuery("DeleteCustomer", new SqlParameter("@ID", objectID));
        }

        protected override SqlDataReader getObject(int objectID)
        {
            return GetReader("GetCustomer", new SqlParameter("@ID", objectID));
        }

        protected override void loadVariables(SqlDataReader sqlDataReader)
        {
            // _ID is read from the row too, so after a load the object refers to the row it came
            // from.
            _ID = sqlDataReader["ID"].ToInt(-1);
            Name = sqlDataReader["Name"].ToStringOrDefault(null);
            Email = sqlDataReader["Email"].ToStringOrDefault(null);
            Active = sqlDataReader["Active"].ToBool(false, true);
            Joined = ConvertSqlDateTimeToNullableDateTime(sqlDataReader["Joined"], null);
        }

        public DataSet GetAll()
        {
            return GetDataSet("ListCustomers");
        }

        public int Count()
        {
            return GetInt32(0, "CountCustomers");
        }

        public string ToXml()
        {
            return GetXml("<none/>", "CustomersXml");
        }
    }
}
