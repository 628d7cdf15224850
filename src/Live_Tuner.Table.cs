/*
 * Builds the on-screen grids for whichever map `Currently_Selected_Map` picks out of `maps`: a
 * value grid (`dataGridView1`) plus separate X and Y axis header grids. `Create_Axis` reads each
 * axis's breakpoints from ROM bytes, scales them with the map's scaling entries and sizes all
 * three grids. `Fill_Table` then puts the map's `memory-map` entries into the value grid's cells.
 * `Fill_Table` writes into cells by column and row index, so it needs the columns and rows that
 * `Create_Axis` makes to exist first. Both methods attach a `CellEntry` to each cell's Tag, so a
 * cell carries its value and scaling along with the text shown.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZedGraph;

namespace QuavaRex
{
	public partial class Live_Tuner : Form
	{
        /// <summary>
        /// Rebuilds all three grids from nothing for the selected map, choosing a layout from the
        /// map's "type": "1D" is a single cell, "2D" has one axis, and "3D" has both axes. Axis
        /// breakpoints are read as 16-bit big-endian words from ROM and converted through each
        /// scaling's "toexpr". The results are stored in `X_Axis` and `Y_Axis` and shown in
        /// read-only header cells.
        /// </summary>
        private void Create_Axis()
        {
            // Both background colours are reset here because the 1D branch and the X-only branch
            // later copy the X axis grid's colour onto the Y axis grid; without this reset that
            // copy would stay in place for a later map.
            dataGridView1.BackgroundColor = SystemColors.Control;
            dataGridView_Y_Axis.BackgroundColor = SystemColors.Control;
            // Each grid's rows are cleared before its columns, so nothing from the previously
            // shown map survives the rebuild.
            dataGridView1.Rows.Clear();
            dataGridView1.Columns.Clear();
            dataGridView_X_Axis.Rows.Clear();
            dataGridView_X_Axis.Columns.Clear();
            dataGridView_Y_Axis.Rows.Clear();
            dataGridView_Y_Axis.Columns.Clear();
            // `maps` holds one `Hashtable` per map, with string keys such as "type",
            // "x-axis-elements" and "x-axis-address".
            Hashtable Current_Map = (Hashtable)maps[Currently_Selected_Map];
            // `Equals` compares the stored object with a string. A type other than "1D", "2D" or
            // "3D" matches no branch, so the grids stay empty and only their selection is cleared
            // at the end.
            if (Current_Map["type"].Equals("1D"))
            {
                // A 1D map has no Y axis column, so the empty Y axis grid is given the X axis
                // grid's colour to blend in.
                dataGridView_Y_Axis.BackgroundColor = dataGridView_X_Axis.BackgroundColor;
                // The element count is parsed from its text form, so the stored value may be any
                // object whose `ToString` gives a decimal integer.
                UInt32 x_axis_elements = UInt32.Parse(Current_Map["x-axis-elements"].ToString());
                DataGridViewColumn column = new DataGridViewTextBoxColumn {
                    Name = "X_",
                    Width = CellWidth,
                    Resizable = DataGridViewTriState.False,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                };
                // A `DataGridView` will not accept rows until it has a column, so in every branch
                // the columns are added before the rows.
                this.dataGridView1.Columns.Add(column);
                // Widths grow linearly with the element count: with a `CellWidth` of 50 and 16
                // elements, both grids become 800 pixels wide.
                this.dataGridView_X_Axis.Width = CellWidth * (int)x_axis_elements;
                this.dataGridView1.Width = CellWidth * (int)x_axis_elements;
                UInt32 y_axis_elements = UInt32.Parse(Current_Map["y-axis-elements"].ToString());
                DataGridViewRow row = new DataGridViewRow {
                    Height = CellHeight,
                    Resizable = DataGridViewTriState.False,
                    DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                };
                this.dataGridView1.Rows.Add(row);
                // Both heights use the same formula so the Y axis grid and the value grid line up:
                // with a `CellHeight` of 20 and 8 elements, each becomes 161 pixels tall.
                this.dataGridView_Y_Axis.Height = CellHeight * (int)y_axis_elements + 1;
                this.dataGridView1.Height = CellHeight * (int)y_axis_elements + 1;
            }
            else if (Current_Map["type"].Equals("2D"))
            {
                // A 2D map is laid out along X when an x-axis scaling exists; only when it is
                // absent is the y-axis scaling tried.
                if (Current_Map["x-axis-scaling"] != null)
                {
                    // No Y-AXIS, only X-AXIS
                    dataGridView_Y_Axis.BackgroundColor = dataGridView_X_Axis.BackgroundColor;
                    UInt32 x_axis_elements = UInt32.Parse(Current_Map["x-axis-elements"].ToString());
                    // The address is hex text without a prefix, so "1A2B" parses to 6699. Two
                    // bytes are requested per element, matching the two-byte reads below.
                    byte[] local_array = LocalROM_Query(UInt32.Parse(Current_Map["x-axis-address"].ToString(), NumberStyles.HexNumber), (x_axis_elements * 2));
                    // `X_Axis` is replaced with a new array sized to this map, so it always holds
                    // exactly one scaled value per X column.
                    X_Axis = new float[x_axis_elements];
                    DataGridViewColumn column_y_axis = new DataGridViewTextBoxColumn {
                        Width = CellWidth,
                        Resizable = DataGridViewTriState.False,
                        SortMode = DataGridViewColumnSortMode.NotSortable,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    // The Y axis grid gets one unlabelled column even though this branch adds no
                    // rows to it.
                    this.dataGridView_Y_Axis.Columns.Add(column_y_axis);
                    int j;
                    for (UInt32 x_counter = 0; x_counter < x_axis_elements; x_counter++)
                    {
                        // Decodes a big-endian 16-bit word: bytes 0x01 and 0x2C give 1*256 + 44 =
                        // 300.
                        UInt32 X_Integer = (UInt32)(local_array[2 * (int)x_counter] * 256 + local_array[(2 * (int)x_counter) + 1]);
                        // The raw integer is turned into the displayed axis value by `doMath`,
                        // using the scaling's "toexpr" string.
                        Single X_Axis_Value = doMath(((Hashtable)scalings[Current_Map["x-axis-scaling"]])["toexpr"].ToString(), X_Integer);
                        X_Axis[x_counter] = X_Axis_Value;
                        DataGridViewColumn column = new DataGridViewTextBoxColumn {
                            Name = "X_" + X_Axis_Value.ToString(),
                            Width = CellWidth,
                            Resizable = DataGridViewTriState.False,
                            SortMode = DataGridViewColumnSortMode.NotSortable,
                            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                        };
                        // The value grid and the X axis header get matching columns of the same
                        // width, so each value column sits under its breakpoint.
                        this.dataGridView1.Columns.Add(column);

                        DataGridViewColumn column_X = new DataGridViewTextBoxColumn {
                            Name = "X_" + X_Axis_Value.ToString(),
                            Width = CellWidth,
                            Resizable = DataGridViewTriState.False,
                            SortMode = DataGridViewColumnSortMode.NotSortable,
                            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                        };
                        // Column names are built from the scaled value, so two equal breakpoints
                        // give the same name.
                        this.dataGridView_X_Axis.Columns.Add(column_X);
                    }
                    // The X axis grid's width is set to the same formula as the value grid's width
                    // so the two stay aligned.
                    this.dataGridView_X_Axis.Width = CellWidth * (int)x_axis_elements;
                    this.dataGridView1.Width = CellWidth * (int)x_axis_elements;
                    // The Y element count only sets the grid heights here. The value grid still
                    // gets a single row, so `Fill_Table`'s loop over y-axis elements needs a
                    // matching row count.
                    UInt32 y_axis_elements = UInt32.Parse(Current_Map["y-axis-elements"].ToString());
                    DataGridViewRow Row_Local_X_Axis = new DataGridViewRow {
                        Height = CellHeight,
                        Resizable = DataGridViewTriState.False,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    // The X axis header is always a single row that holds the breakpoints.
                    this.dataGridView_X_Axis.Rows.Add(Row_Local_X_Axis);
                    DataGridViewRow row = new DataGridViewRow {
                        Height = CellHeight,
                        Resizable = DataGridViewTriState.False,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    // This single row in the value grid holds every column of this X-only map.
                    this.dataGridView1.Rows.Add(row);
                    // Height follows the y-axis element count, as in the 1D branch.
                    this.dataGridView_Y_Axis.Height = CellHeight * (int)y_axis_elements + 1;
                    this.dataGridView1.Height = CellHeight * (int)y_axis_elements + 1;
                    // This one style object is assigned to every header cell created below, giving
                    // the axis cells a grey, read-only look that sets them apart from the white
                    // value cells.
                    DataGridViewCellStyle style = new DataGridViewCellStyle {
                        BackColor = Color.LightGray,
                        ForeColor = Color.Black,
                        Font = new Font("Courier New", 9f),
                        Padding = new Padding(0, 0, 0, 0),
                        Alignment = DataGridViewContentAlignment.MiddleCenter
                    };
                    // The loop fills one header cell per column in row 0 of the X axis grid, in
                    // the same order as `X_Axis`.
                    for (j = 0; j < x_axis_elements; j++)
                    {
                        this.dataGridView_X_Axis[j, 0] = new DataGridViewTextBoxCell();
                        this.dataGridView_X_Axis[j, 0].Style = style;
                        this.dataGridView_X_Axis[j, 0].ReadOnly = true;
                        // The shown text comes from `sprintf` with the scaling's "format" string.
                        // The unformatted float is kept separately in the Tag.
                        this.dataGridView_X_Axis[j, 0].Value = sprintf(((Hashtable)scalings[Current_Map["x-axis-scaling"].ToString()])["format"].ToString(), this.X_Axis[j]);
                        CellEntry n = new CellEntry();
                        // Invariant culture makes a limit such as "0.5" parse the same way on
                        // systems whose locale uses a decimal comma.
                        n.min_value = Single.Parse(((Hashtable)scalings[Current_Map["x-axis-scaling"].ToString()])["min"].ToString(), CultureInfo.InvariantCulture);
                        n.max_value = Single.Parse(((Hashtable)scalings[Current_Map["x-axis-scaling"].ToString()])["max"].ToString(), CultureInfo.InvariantCulture);
                        // The text format, both conversion expressions and the storage type are
                        // copied out of the scaling, so each header cell carries everything needed
                        // to show or convert its value.
                        n.format = ((Hashtable)scalings[Current_Map["x-axis-scaling"]])["format"].ToString();
                        n.toexpr = ((Hashtable)scalings[Current_Map["x-axis-scaling"]])["toexpr"].ToString();
                        n.frexpr = ((Hashtable)scalings[Current_Map["x-axis-scaling"]])["frexpr"].ToString();
                        n.storagetype = ((Hashtable)scalings[Current_Map["x-axis-scaling"]])["storagetype"].ToString();
                        n.Value = this.X_Axis[j];
                        // The `CellEntry` is stored on the cell, so code that handles the cell can
                        // reach the numeric value and scaling without parsing the shown text.
                        this.dataGridView_X_Axis[j, 0].Tag = n;
                    }
                }
                else if (Current_Map["y-axis-scaling"] != null)
                {
                    // No X-AXIS, only Y-AXIS
                    UInt32 x_axis_elements = UInt32.Parse(Current_Map["x-axis-elements"].ToString());
                    DataGridViewColumn column_x_axis = new DataGridViewTextBoxColumn {
                        Width = CellWidth,
                        Resizable = DataGridViewTriState.False,
                        SortMode = DataGridViewColumnSortMode.NotSortable,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    // For a Y-only map the Y axis grid needs its single column before rows can be
                    // added to it in the loop below.
                    this.dataGridView_Y_Axis.Columns.Add(column_x_axis);
                    DataGridViewColumn column = new DataGridViewTextBoxColumn {
                        Name = "X",
                        Width = CellWidth,
                        Resizable = DataGridViewTriState.False,
                        SortMode = DataGridViewColumnSortMode.NotSortable,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    // The value grid has one column. Every Y breakpoint gets its own row in that
                    // column.
                    this.dataGridView1.Columns.Add(column);
                    this.dataGridView_X_Axis.Width = CellWidth * (int)x_axis_elements;
                    this.dataGridView1.Width = CellWidth * (int)x_axis_elements;
                    UInt32 y_axis_elements = UInt32.Parse(Current_Map["y-axis-elements"].ToString());
                    // The Y breakpoints are read the same way as the X ones, two bytes per element
                    // starting at the hex "y-axis-address".
                    byte[] array = LocalROM_Query(UInt32.Parse(Current_Map["y-axis-address"].ToString(), NumberStyles.HexNumber), (y_axis_elements * 2));
                    Y_Axis = new float[y_axis_elements];
                    // Each pass adds one row to the value grid and one to the Y axis grid, so both
                    // end with `y_axis_elements` rows at matching indices.
                    for (int y_axis_counter = 0; y_axis_counter < y_axis_elements; y_axis_counter++)
                    {
                        // Same big-endian decoding as for X: bytes 0x00 and 0xFF give 255.
                        UInt32 y_axis_value = (UInt32)(array[(2 * y_axis_counter)] * 256 + array[(2 * y_axis_counter) + 1]);
                        Single Y_Axis_Value = doMath(((Hashtable)scalings[Current_Map["y-axis-scaling"]])["toexpr"].ToString(), y_axis_value);
                        this.Y_Axis[y_axis_counter] = Y_Axis_Value;
                        DataGridViewRow Row = new DataGridViewRow {
                            Height = CellHeight,
                            Resizable = DataGridViewTriState.False,
                            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                        };
                        this.dataGridView1.Rows.Add(Row);
                        DataGridViewRow row = new DataGridViewRow {
                            Height = CellHeight,
                            Resizable = DataGridViewTriState.False,
                            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                        };
                        this.dataGridView_Y_Axis.Rows.Add(row);
                    }
                    // Both grids share the height formula so each Y header row stays level with
                    // its value row.
                    this.dataGridView_Y_Axis.Height = CellHeight * (int)y_axis_elements + 1;
                    this.dataGridView1.Height = CellHeight * (int)y_axis_elements + 1;
                    DataGridViewCellStyle style = new DataGridViewCellStyle {
                        BackColor = Color.LightGray,
                        ForeColor = Color.Black,
                        Font = new Font("Courier New", 9f),
                        Padding = new Padding(0, 0, 0, 0),
                        Alignment = DataGridViewContentAlignment.MiddleCenter
                    };
                    // Header cells go into column 0 of the Y axis grid, one per row, in `Y_Axis`
                    // order.
                    for (int j = 0; j < y_axis_elements; j++)
                    {
                        this.dataGridView_Y_Axis[0, j] = new DataGridViewTextBoxCell();
                        this.dataGridView_Y_Axis[0, j].Style = style;
                        this.dataGridView_Y_Axis[0, j].ReadOnly = true;
                        // Formatted with the y-axis scaling's "format" string. The float itself
                        // stays in `Y_Axis` and in the Tag.
                        this.dataGridView_Y_Axis[0, j].Value = sprintf(((Hashtable)scalings[Current_Map["y-axis-scaling"].ToString()])["format"].ToString(), this.Y_Axis[j]);
                        CellEntry n = new CellEntry();
                        // Invariant culture again keeps "." as the decimal separator, whatever the
                        // user's locale.
                        n.min_value = Single.Parse(((Hashtable)scalings[Current_Map["y-axis-scaling"].ToString()])["min"].ToString(), CultureInfo.InvariantCulture);
                        n.max_value = Single.Parse(((Hashtable)scalings[Current_Map["y-axis-scaling"].ToString()])["max"].ToString(), CultureInfo.InvariantCulture);
                        n.format = ((Hashtable)scalings[Current_Map["y-axis-scaling"]])["format"].ToString();
                        n.toexpr = ((Hashtable)scalings[Current_Map["y-axis-scaling"]])["toexpr"].ToString();
                        n.frexpr = ((Hashtable)scalings[Current_Map["y-axis-scaling"]])["frexpr"].ToString();
                        n.storagetype = ((Hashtable)scalings[Current_Map["y-axis-scaling"]])["storagetype"].ToString();
                        n.Value = this.Y_Axis[j];
                        // The Y header cell keeps its scaling and value in the Tag, the same way
                        // the X header cells do.
                        this.dataGridView_Y_Axis[0, j].Tag = n;
                    }
                }
            }
            else if (Current_Map["type"].Equals("3D"))
            {
                // 3D Map with X and Y Axis
                UInt32 x_axis_elements = UInt32.Parse(Current_Map["x-axis-elements"].ToString());
                // A 3D map uses both "x-axis-scaling" and "y-axis-scaling" without checking for
                // null, so both must be present in the map's entry.
                byte[] local_array = LocalROM_Query(UInt32.Parse(Current_Map["x-axis-address"].ToString(), NumberStyles.HexNumber), (x_axis_elements * 2));
                X_Axis = new float[x_axis_elements];
                DataGridViewColumn column_y_axis = new DataGridViewTextBoxColumn {
                    Width = CellWidth,
                    Resizable = DataGridViewTriState.False,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                };
                // The Y axis grid gets its single column before the row loop further down adds
                // rows to it.
                this.dataGridView_Y_Axis.Columns.Add(column_y_axis);
                int j;
                // This builds matching columns in the value grid and the X axis header, exactly as
                // in the X-only 2D branch.
                for (UInt32 x_counter = 0; x_counter < x_axis_elements; x_counter++)
                {
                    // Big-endian word from two consecutive bytes, at byte offsets 2*i and 2*i+1.
                    UInt32 X_Integer = (UInt32)(local_array[2 * (int)x_counter] * 256 + local_array[(2 * (int)x_counter) + 1]);
                    Single X_Axis_Value = doMath(((Hashtable)scalings[Current_Map["x-axis-scaling"]])["toexpr"].ToString(), X_Integer);
                    X_Axis[x_counter] = X_Axis_Value;
                    DataGridViewColumn column = new DataGridViewTextBoxColumn {
                        Name = "X_" + X_Axis_Value.ToString(),
                        Width = CellWidth,
                        Resizable = DataGridViewTriState.False,
                        SortMode = DataGridViewColumnSortMode.NotSortable,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    this.dataGridView1.Columns.Add(column);

                    DataGridViewColumn column_X = new DataGridViewTextBoxColumn {
                        Name = "X_" + X_Axis_Value.ToString(),
                        Width = CellWidth,
                        Resizable = DataGridViewTriState.False,
                        SortMode = DataGridViewColumnSortMode.NotSortable,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    this.dataGridView_X_Axis.Columns.Add(column_X);
                }
                this.dataGridView_X_Axis.Width = CellWidth * (int)x_axis_elements;
                this.dataGridView1.Width = CellWidth * (int)x_axis_elements;
                UInt32 y_axis_elements = UInt32.Parse(Current_Map["y-axis-elements"].ToString());
                // Reads `y_axis_elements` * 2 bytes of Y breakpoints, so that an 8-element axis
                // takes 16 bytes.
                byte[] array = LocalROM_Query(UInt32.Parse(Current_Map["y-axis-address"].ToString(), NumberStyles.HexNumber), (y_axis_elements * 2));
                Y_Axis = new float[y_axis_elements];
                DataGridViewRow Row_Local_X_Axis = new DataGridViewRow {
                    Height = CellHeight,
                    Resizable = DataGridViewTriState.False,
                    DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                };
                // The X axis header gets its one row only after all of its columns have been
                // added.
                this.dataGridView_X_Axis.Rows.Add(Row_Local_X_Axis);
                // Adds one value row per Y breakpoint. With 16 X columns and 8 Y rows the value
                // grid ends up with 128 cells for `Fill_Table` to fill.
                for (int y_axis_counter = 0; y_axis_counter < y_axis_elements; y_axis_counter++)
                {
                    UInt32 y_axis_value = (UInt32)(array[(2 * y_axis_counter)] * 256 + array[(2 * y_axis_counter) + 1]);
                    Single Y_Axis_Value = doMath(((Hashtable)scalings[Current_Map["y-axis-scaling"]])["toexpr"].ToString(), y_axis_value);
                    Y_Axis[y_axis_counter] = Y_Axis_Value;
                    DataGridViewRow Row = new DataGridViewRow {
                        Height = CellHeight,
                        Resizable = DataGridViewTriState.False,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    this.dataGridView1.Rows.Add(Row);
                    DataGridViewRow row = new DataGridViewRow {
                        Height = CellHeight,
                        Resizable = DataGridViewTriState.False,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    this.dataGridView_Y_Axis.Rows.Add(row);
                }
                // Both grids get the same height so the Y header rows stay level with the value
                // rows.
                this.dataGridView_Y_Axis.Height = CellHeight * (int)y_axis_elements + 1;
                this.dataGridView1.Height = CellHeight * (int)y_axis_elements + 1;
                DataGridViewCellStyle style = new DataGridViewCellStyle {
                    BackColor = Color.LightGray,
                    ForeColor = Color.Black,
                    Font = new Font("Courier New", 9f),
                    Padding = new Padding(0, 0, 0, 0),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                };
                // `j` is reused: first across the X headers in row 0, then in the next loop down
                // the Y headers in column 0.
                for (j = 0; j < x_axis_elements; j++)
                {
                    this.dataGridView_X_Axis[j, 0] = new DataGridViewTextBoxCell();
                    this.dataGridView_X_Axis[j, 0].Style = style;
                    this.dataGridView_X_Axis[j, 0].ReadOnly = true;
                    this.dataGridView_X_Axis[j, 0].Value = sprintf(((Hashtable)scalings[Current_Map["x-axis-scaling"].ToString()])["format"].ToString(), this.X_Axis[j]);
                    CellEntry n = new CellEntry();
                    n.min_value = Single.Parse(((Hashtable)scalings[Current_Map["x-axis-scaling"].ToString()])["min"].ToString(), CultureInfo.InvariantCulture);
                    n.max_value = Single.Parse(((Hashtable)scalings[Current_Map["x-axis-scaling"].ToString()])["max"].ToString(), CultureInfo.InvariantCulture);
                    n.format = ((Hashtable)scalings[Current_Map["x-axis-scaling"]])["format"].ToString();
                    n.toexpr = ((Hashtable)scalings[Current_Map["x-axis-scaling"]])["toexpr"].ToString();
                    n.frexpr = ((Hashtable)scalings[Current_Map["x-axis-scaling"]])["frexpr"].ToString();
                    n.storagetype = ((Hashtable)scalings[Current_Map["x-axis-scaling"]])["storagetype"].ToString();
                    n.Value = this.X_Axis[j];
                    this.dataGridView_X_Axis[j, 0].Tag = n;
                }
                // Each Y header cell gets the same shared grey style and a `CellEntry` built from
                // the y-axis scaling.
                for (j = 0; j < y_axis_elements; j++)
                {
                    this.dataGridView_Y_Axis[0, j] = new DataGridViewTextBoxCell();
                    this.dataGridView_Y_Axis[0, j].Style = style;
                    this.dataGridView_Y_Axis[0, j].ReadOnly = true;
                    this.dataGridView_Y_Axis[0, j].Value = sprintf(((Hashtable)scalings[Current_Map["y-axis-scaling"].ToString()])["format"].ToString(), this.Y_Axis[j]);
                    CellEntry n = new CellEntry();
                    n.min_value = Single.Parse(((Hashtable)scalings[Current_Map["y-axis-scaling"].ToString()])["min"].ToString(), CultureInfo.InvariantCulture);
                    n.max_value = Single.Parse(((Hashtable)scalings[Current_Map["y-axis-scaling"].ToString()])["max"].ToString(), CultureInfo.InvariantCulture);
                    n.format = ((Hashtable)scalings[Current_Map["y-axis-scaling"]])["format"].ToString();
                    n.toexpr = ((Hashtable)scalings[Current_Map["y-axis-scaling"]])["toexpr"].ToString();
                    n.frexpr = ((Hashtable)scalings[Current_Map["y-axis-scaling"]])["frexpr"].ToString();
                    n.storagetype = ((Hashtable)scalings[Current_Map["y-axis-scaling"]])["storagetype"].ToString();
                    n.Value = this.Y_Axis[j];
                    this.dataGridView_Y_Axis[0, j].Tag = n;
                }
            }
            // Clearing the selection leaves no header cell shown as selected after the rebuild.
            this.dataGridView_X_Axis.ClearSelection();
            this.dataGridView_Y_Axis.ClearSelection();
        }
        
        /// <summary>
        /// Copies each `CellEntry` from the map's "memory-map" array into the value grid, setting
        /// the entry's Value as the cell text and the entry itself as the Tag. It must run after
        /// `Create_Axis`, because it needs the columns and rows built there.
        /// </summary>
        private void Fill_Table()
		{
            // Every value cell shares this white style, unlike the grey axis headers.
            DataGridViewCellStyle style = new DataGridViewCellStyle {
                BackColor = Color.White,
                ForeColor = Color.Black,
                Font = new Font("Courier New", 9f),
                Padding = new Padding(0, 0, 0, 0),
                Alignment = DataGridViewContentAlignment.MiddleCenter
            };
            // The map lookup uses the same `Currently_Selected_Map` key as `Create_Axis`, so both
            // methods work on the same map.
            Hashtable Current_Map = (Hashtable)maps[Currently_Selected_Map];
            // The counts are unboxed straight to `UInt32` here, rather than parsed from text as in
            // `Create_Axis`, so the map must store them as boxed `UInt32` values.
            for (int X = 0; X < (int)(UInt32)Current_Map["x-axis-elements"]; X++)
            {
                for (int Y = 0; Y < (int)(UInt32)Current_Map["y-axis-elements"]; Y++)
                {
                    // Each cell is replaced with a new text box cell, so no earlier style or value
                    // is carried over.
                    this.dataGridView1[X, Y] = new DataGridViewTextBoxCell();
                    this.dataGridView1[X, Y].Style = style;
                    // The array is indexed [column, row], the same order as the grid indexer. A
                    // 16x8 map therefore needs a `CellEntry[16, 8]`, and every slot must hold an
                    // entry.
                    CellEntry n = ((CellEntry[,])Current_Map["memory-map"])[X, Y];
                    this.dataGridView1[X, Y].Value = n.Value;
                    // The Tag holds the same `CellEntry` object as the map array, not a copy.
                    this.dataGridView1[X, Y].Tag = n;
                }
            }
            // Clears the selection so no value cell shows as selected once filling ends.
            this.dataGridView1.ClearSelection();
        }
	}
}
