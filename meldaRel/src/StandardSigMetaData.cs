using System;
using System.Data;

namespace meldaRel
{
    /// <summary>
    /// Typed data set of the standard certification signature block that PrintChart appends to the
    /// chart XML: one read-only table of display values.
    /// </summary>
    [Serializable]
    public partial class StandardSigMetaData : DataSet
    {
        public StandardSigMetaData()
        {
            DataSetName = "StandardSigMetaData";
            Tables.Add(new STANDARDSIG_READONLYDataTable());
        }

        public STANDARDSIG_READONLYDataTable STANDARDSIG_READONLY
        {
            get { return (STANDARDSIG_READONLYDataTable)Tables["STANDARDSIG_READONLY"]; }
        }

        [Serializable]
        public partial class STANDARDSIG_READONLYDataTable : DataTable
        {
            public STANDARDSIG_READONLYDataTable() : base("STANDARDSIG_READONLY")
            {
                foreach (string column in new[] { "PATIENT_NAME", "RECEIVING_FAC_DATE", "TRANSPORT_DATE", "CREW_NAME",
                    "CREW_TITLE", "RECEIVING_FACILITY_NAME", "RECEIVING_FACILITY_LOCATION" })
                {
                    Columns.Add(column, typeof(string));
                }
            }
        }
    }
}
