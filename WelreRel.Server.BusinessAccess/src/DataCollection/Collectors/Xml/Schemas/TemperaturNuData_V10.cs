using System;
using System.Data;

namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors.Xml.Schemas
{
    /// <summary>
    /// Typed DataSet of the Temperatur.nu RSS feed (rss/channel/item), filled by ReadXml. Each
    /// station is an item row; channel_Id is the hidden key that ties the items to their channel.
    /// Elements of the feed that are not columns here are skipped on reading.
    /// </summary>
    public class TemperaturNuData_V10 : DataSet
    {
        public TemperaturNuData_V10()
        {
            DataSetName = "rss";
            DataColumn channelId = Tables.Add("channel").Columns.Add("channel_Id", typeof(int));
            channelId.AutoIncrement = true;
            channelId.ColumnMapping = MappingType.Hidden;
            item = new itemDataTable();
            Tables.Add(item);
            Relations.Add(new DataRelation("channel_item", channelId, item.Columns["channel_Id"], false) { Nested = true });
        }

        public itemDataTable item { get; private set; }

        public class itemDataTable : TypedTableBase<itemRow>
        {
            public itemDataTable()
            {
                TableName = "item";
                foreach (string name in new[] { "title", "latitud", "longitud", "lastUpdate", "lan", "kommun", "graphLink", "temperature" })
                    Columns.Add(name, typeof(string));
                Columns.Add("uniqueId", typeof(int));
                Columns.Add("channel_Id", typeof(int)).ColumnMapping = MappingType.Hidden;
            }

            public int Count { get { return Rows.Count; } }

            public itemRow this[int index] { get { return (itemRow)Rows[index]; } }

            protected override DataTable CreateInstance() { return new itemDataTable(); }

            protected override Type GetRowType() { return typeof(itemRow); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new itemRow(builder); }
        }

        /// <summary>
        /// A station. Text columns missing from the feed read as null.
        /// </summary>
        public class itemRow : DataRow
        {
            internal itemRow(DataRowBuilder builder) : base(builder) { }

            public string title { get { return this["title"] as string; } }
            public string latitud { get { return this["latitud"] as string; } }
            public string longitud { get { return this["longitud"] as string; } }
            public string lastUpdate { get { return this["lastUpdate"] as string; } }
            public string lan { get { return this["lan"] as string; } }
            public string kommun { get { return this["kommun"] as string; } }
            public string graphLink { get { return this["graphLink"] as string; } }
            public string temperature { get { return this["temperature"] as string; } }
            public int uniqueId { get { return (int)this["uniqueId"]; } }
            public int channel_Id { get { return (int)this["channel_Id"]; } }
        }
    }
}
