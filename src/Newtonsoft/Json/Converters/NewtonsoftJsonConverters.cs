/*
 * Turns DataSet, DataTable and DataRow values into compact JavaScript text rather than strict
 * JSON. A row becomes an array of its cell values in column order. A table becomes an array of two
 * arrays, first the column descriptions and then the rows, wrapped in the raw text
 * ClientDataTableByNSJSON(...). A data set becomes an array of such wrapped tables. The set
 * converter calls the table converter, which calls the row converter on its own inner writer, and
 * none of them supports reading.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;

namespace Newtonsoft.Json.Converters
{
    public class DataRowXConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {//Convert datarow to native JSON array
            // The value is cast without a check, so anything other than a DataRow throws
            // InvalidCastException.
            DataRow vdrRow = (DataRow)value;
            writer.WriteStartArray();
            foreach (DataColumn vdcColumn in vdrRow.Table.Columns)
            {
                // The match is on the short type name, so only columns whose type is named
                // DateTime take the special branch.
                switch (vdcColumn.DataType.Name)
                {
                    case ("DateTime"):
                        if (vdrRow[vdcColumn] == System.DBNull.Value)
                        {
                            // A null DateTime cell gets an empty raw value instead of a JSON null.
                            writer.WriteRawValue(@"");
                        }
                        else
                        {
                            var d = (DateTime)vdrRow[vdcColumn];
                            // JavaScript months count from zero, so the month is lowered by one: a
                            // March value is written as month 2.
                            writer.WriteRawValue(string.Format("new Date({0},{1},{2},{3},{4},{5},{6})", d.Year, d.Month - 1, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond));
                        }
                        break;
                    default:
                        writer.WriteValue(vdrRow[vdcColumn]);
                        break;
                }
            }
            writer.WriteEndArray();
        }
        public override object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        { throw new NotSupportedException(); }
        /// <summary>
        /// Only the exact DataRow type matches, so subclasses of DataRow are not claimed.
        /// </summary>
        public override bool CanConvert(Type valueType)
        { return valueType == typeof(DataRow); }
    }
    public class DataTableXConverter : JsonConverter
    {//Convert DataTable to native JSON structure (array) to reduce traffic:
        public override void WriteJson(JsonWriter writerMain, object value, JsonSerializer serializer)
        {
            DataTable dt = (DataTable)value;
            DataRowXConverter dc = new DataRowXConverter();

            // The table is built on a separate writer over a string so the finished text can be
            // wrapped in the function-call text and handed to the main writer as one raw value.
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            JsonWriter writer = new JsonTextWriter(sw);

            
            //start table (array)
            writer.WriteStartArray();
            //generate Column names and types
            writer.WriteStartArray();
            foreach (DataColumn column in dt.Columns)
            {//column names & types as array
                writer.WriteStartArray();
                writer.WriteValue(column.DataType.ToString());
                // Each column is described as [full type name, lowercased name], for example
                // ["System.Int32","id"].
                writer.WriteValue(column.ColumnName.ToLower());
                writer.WriteEndArray();
            }
            //end array of columns 
            writer.WriteEndArray();

            writer.WriteStartArray();
            foreach (DataRow row in dt.Rows)
            {//each table row as array
                dc.WriteJson(writer, row, serializer);
            }
            writer.WriteEndArray();
            //end table array
            writer.WriteEndArray();

            {//add embrace
                var rawJson = sw.ToString();
                writer.Close();
                sw.Close();
                // The wrapper is raw text, so the main writer does not check or escape it.
                writerMain.WriteRawValue(string.Format("ClientDataTableByNSJSON({0})", rawJson));
            }
        }
        public override object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        { throw new NotSupportedException(); }
        public override bool CanConvert(Type valueType)
        { return valueType == typeof(DataTable); }
    }
    /// <summary>
    /// Writes a DataSet as an array of its tables, each as DataTableXConverter writes it.
    /// </summary>
    public class DataSetXConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            DataTableXConverter dt = new DataTableXConverter();
            writer.WriteStartArray();
            foreach (DataTable table in ((DataSet)value).Tables)
            {
                // Each table arrives as one raw element of this outer array.
                dt.WriteJson(writer, table, serializer);
            }
            writer.WriteEndArray();
        }
        public override object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        { throw new NotSupportedException(); }
        public override bool CanConvert(Type valueType)
        { return valueType == typeof(DataSet); }
    }
}
