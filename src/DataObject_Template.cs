using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace Velviro.DataAccess
{
    /// <summary>
    /// Template for one record: subclasses supply the SQL for insert, update, delete, fetch and
    /// field mapping, and this class decides which one runs.
    /// </summary>
    public abstract class DataObject_Template : Database
    {
        /// <summary>
        /// -1 marks an object that has not been saved or loaded.
        /// </summary>
        protected int _ID = -1;
        protected bool _AddNew = true;
        protected bool _retrieved = false;

        protected DataObject_Template()
        {
        }


        public int ID
        {
            get { return _ID; }
        }

        public bool Retrieved
        {
            get { return _retrieved; }
        }

        /// <summary>
        /// This Retrieve method reads the passed in identifier and populates all of the available fields with the associated values.
        /// </summary>
        /// <param name="objectID">Specifies the object to Retrieve</param>
        /// <error>None</error>
        /// <returns>Returns an boolean that specifies if the retrieve was successful</returns>
        public bool Retrieve(int objectID)
        {
            Trace.WriteLine(string.Format("BEGIN-{0}.Retrieve({1})", ToString(), objectID));
            // Fields are reset before the fetch, so a missing row leaves default values and
            // Retrieved false rather than the previous record.
            _retrieved = false;
            initializeVariables();
            var oDataReader = getObject(objectID);
            try
            {
                // Only the first row is loaded; any further rows are ignored.
                if (oDataReader.Read())
                {
                    _AddNew = false;
                    loadVariables(oDataReader);
                    _retrieved = true;
                }
            }
            finally
            {
                // The reader is closed even when loadVariables throws.
                oDataReader.Close();
            }
            Trace.WriteLine(string.Format("END  -{0}.Retrieve({1})", ToString(), objectID));
            return _retrieved;
        }

        protected abstract int addObject();

        protected abstract int updateObject();

        protected abstract void initializeVariables();

        protected abstract int deleteObject(int objectID);

        protected abstract SqlDataReader getObject(int objectID);

        protected abstract void loadVariables(SqlDataReader sqlDataReader);

        public void AddNew()
        {
            Trace.WriteLine(string.Format("BEGIN-{0}.AddNew()", ToString()));
            initializeVariables();
            _AddNew = true;
            Trace.WriteLine(string.Format("END  -{0}.AddNew()", ToString()));
        }

        protected virtual void beforeObjectSave()
        {
        }

        protected virtual void afterObjectSave(int objectID)
        {
        }

        /// <summary>
        /// This Save method inserts or updates the object based on the value of the _AddNew variable
        /// </summary>
        /// <returns>The stored classes ID</returns>
        public int Save()
        {
            Trace.WriteLine(string.Format("BEGIN-{0}.Save()", ToString()));
            beforeObjectSave();
            if (_AddNew)
            {
                // The flag is cleared only once addObject has returned, so an insert that throws
                // is tried again by the next Save.
                _ID = addObject();
                _AddNew = false;
            }
            else
            {
                // The row count from updateObject is ignored; Save returns the existing _ID.
                updateObject();
            }

            afterObjectSave(_ID);
            Trace.WriteLine(string.Format("END  -{0}.Save()", ToString()));
            return _ID;
        }

        /// <summary>
        /// This Delete method deletes the reocording that refers to the stored classes ID
        /// </summary>
        /// <returns>Boolean</returns>
        public bool Delete()
        {
            return Delete(_ID);
        }

        /// <summary>
        /// This Delete method deletes the reocording that refers to the passed identifier
        /// </summary>
        /// <param name="objectID"></param>
        /// <returns>Boolean</returns>
        public bool Delete(int objectID)
        {
            Trace.WriteLine(string.Format("BEGIN-{0}.Delete({1})", ToString(), objectID));
            // True only when exactly one row was affected, so zero rows or several rows both count
            // as failure.
            var ret = 1 == deleteObject(objectID);
            Trace.WriteLine(string.Format("END  -{0}.Delete({1})", ToString(), objectID));
            return ret;
        }

        protected virtual string deleteObjectWarning(int objectID)
        {
            return "This record will be permanently deleted.";
        }

        /// <summary>
        /// Returns a DeleteWarning string
        /// </summary>
        /// <param name="objectID"></param>
        /// <returns>String</returns>
        public string DeleteWarning(int objectID)
        {
            Trace.WriteLine(string.Format("BEGIN-{0}.DeleteWarning({1})", ToString(), objectID));
            var s = deleteObjectWarning(objectID);
            Trace.WriteLine(string.Format("END  -{0}.DeleteWarning({1})", ToString(), objectID));
            return s;
        }
    }
}
