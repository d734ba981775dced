// Stand-in for the host's plug-in SDK types (BelveNex.Plugins.Types), which cannot be had here.
using System.Collections.Generic;

namespace BelveNex.Plugins.Types
{
    /// <summary>An activity of a plug-in; TBinder is the class that holds the step's settings.</summary>
    public abstract class Activity<TBinder>
    {
    }

    /// <summary>A result table that a step hands to the host.</summary>
    public class DataSet
    {
        public DataSet(string[] columns)
        {
            Columns = columns;
        }

        public string[] Columns { get; private set; }

        public List<object[]> Rows { get; } = new List<object[]>();

        public object[] CreateRow(params object[] values)
        {
            return values;
        }
    }
}
