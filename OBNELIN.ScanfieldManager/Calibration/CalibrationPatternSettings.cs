using System.Collections.Generic;
using Prism.Mvvm;

namespace OBNELIN.ScanfieldManager.Calibration
{
    /// <summary>
    /// The grid of points that a calibration marks: RowCount x ColumnCount points spread evenly
    /// over the field, centred on 0.
    /// </summary>
    public class CalibrationPatternSettings : BindableBase
    {
        private int _version = 1;
        private double _fieldSizeX = 100;
        private double _fieldSizeY = 100;
        private int _rowCount = 5;
        private int _columnCount = 5;

        public int Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }

        public double FieldSizeX
        {
            get => _fieldSizeX;
            set => SetProperty(ref _fieldSizeX, value);
        }

        public double FieldSizeY
        {
            get => _fieldSizeY;
            set => SetProperty(ref _fieldSizeY, value);
        }

        public int RowCount
        {
            get => _rowCount;
            set => SetProperty(ref _rowCount, value);
        }

        public int ColumnCount
        {
            get => _columnCount;
            set => SetProperty(ref _columnCount, value);
        }

        /// <summary>
        /// The points row by row, each row from left to right; a single row or column lies on 0.
        /// </summary>
        public IEnumerable<(double X, double Y)> GetGridPositions()
        {
            for (var row = 0; row < RowCount; row++)
            {
                for (var column = 0; column < ColumnCount; column++)
                {
                    yield return (Spread(column, ColumnCount, FieldSizeX), Spread(row, RowCount, FieldSizeY));
                }
            }
        }

        private static double Spread(int index, int count, double size)
            => count == 1 ? 0 : -size / 2 + index * size / (count - 1);
    }
}
