/*
 * Collects string cells in a fixed-size two-dimensional array and writes them to an OOXML workbook
 * in streaming mode. At save time a nested LightCells data provider walks the array row by row and
 * cell by cell, filling only the first sheet. Callers build the writer with the sized constructor,
 * call addStringCell for each cell, then call writeToFile. The parameterless constructor only
 * applies the license and creates neither the workbook nor the array.
 */
using System;
using Aspose.Cells;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public class RENVETIXLightcellsWriter
    {
        private Workbook workbook;
        private OoxmlSaveOptions saveOptions;
        /// <summary>
        /// Holds only RENVETIXStringCell entries. Unset slots stay null and are skipped on save.
        /// </summary>
        private ValueType[,] data;
        /// <summary>
        /// Set once by the sized constructor; they bound both the array and the provider's
        /// iteration.
        /// </summary>
        private int maxRows = 0, maxColumns = 0;
        private class DataProvider : LightCellsDataProvider{
            /// <summary>
            /// Starting at -1 makes the first NextRow and NextCell calls increment to index 0.
            /// </summary>
            private int _row = -1, _column = -1;

            private ValueType [,] data;
            private Workbook workbook;
            int  maxRows = 0, maxColumns = 0;
            public DataProvider(Workbook workbook, ValueType [,] data, int maxRows, int maxColumns){
                this.workbook = workbook;
                this.maxRows = maxRows;
                this.maxColumns = maxColumns;
                this.data = data;
            }

            public bool  IsGatherString(){
                //if the string info is not needed, defines false to improve performance
                return false;
            }

            /// <summary>
            /// With maxColumns = 3 this returns 0, 1, 2 and then -1, which ends the row.
            /// </summary>
            public int  NextCell(){
                _column++;
                if (_column < maxColumns)
                    return _column;
                _column = -1;
                return -1;
            }

            /// <summary>
            /// Returns 0 to maxRows-1, then -1 to end the sheet; resetting _column starts each row
            /// again at column 0.
            /// </summary>
            public int  NextRow(){
                _row++;
                if (_row < maxRows){
                    //reset column
                    _column = -1;
                    return _row;
                }

                return -1;
            }

            /// <summary>
            /// Reads the slot chosen by the preceding NextRow and NextCell calls.
            /// </summary>
            public void  StartCell(Cell cell){
                // Every non-null entry is cast to RENVETIXStringCell. A null content leaves the
                // cell empty.
                if (data[_row, _column] != null){
                    RENVETIXStringCell cur_value = (RENVETIXStringCell)data[_row, _column];
                    if (cur_value.content != null)
                        cell.PutValue(cur_value.content);
                }

            }

            public void  StartRow(Row row){
            }

            /// <summary>
            /// Returning true only for index 0 means only the first sheet is streamed from the
            /// array.
            /// </summary>
            public bool  StartSheet(int sheetIndex){
                if (sheetIndex == 0){
                    return true;
                }
                else{
                    return false;
                }
            }
        }

        public RENVETIXLightcellsWriter(){
            Init();
        }

        public RENVETIXLightcellsWriter(int maxRows, int maxColumns){
            Init();

            workbook = new Workbook();

            this.maxRows = maxRows;
            this.maxColumns = maxColumns;
            // A row or col outside these bounds makes addStringCell throw
            // IndexOutOfRangeException.
            data = new ValueType[maxRows,maxColumns];

        }

        private void Init(){
            License license = new Aspose.Cells.License();
            license.SetLicense("Aspose.Total.lic");
        }


        public void writeToFile(String filename){
            saveOptions = new OoxmlSaveOptions();
            // Each save gets a new provider whose counters start at -1, so a repeated save streams
            // the array again from row 0.
            saveOptions.LightCellsDataProvider = new DataProvider(workbook, data, maxRows, maxColumns);
            workbook.Save(filename, saveOptions);
        }

        public void addStringCell(RENVETIXStringCell cell, int row, int col){
            // A second call for the same row and col replaces the earlier entry.
            data[row, col] = cell;

        }
    
    }
}
