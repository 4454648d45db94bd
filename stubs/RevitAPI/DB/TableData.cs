// Stand-in for Revit's TableData, TableSectionData and SectionType (Revit cannot be had here): a schedule's table
// as drawn: the header holds its title, the body its column headings and then its rows.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum SectionType { Header = 0, Body = 1 }

    public class TableData
    {
        private readonly ViewSchedule schedule;
        internal TableData(ViewSchedule schedule) { this.schedule = schedule; }

        public TableSectionData GetSectionData(SectionType sectionType) =>
            new TableSectionData(sectionType == SectionType.Header ? new List<List<string>> { new List<string> { schedule.Name } } : schedule.BodyCells());
    }

    public class TableSectionData
    {
        private readonly List<List<string>> cells;
        internal TableSectionData(List<List<string>> cells) { this.cells = cells; }

        public int NumberOfRows => cells.Count;
        public int NumberOfColumns => cells.Count == 0 ? 0 : cells[0].Count;
        public string GetCellText(int row, int column) => cells[row][column];
    }
}
