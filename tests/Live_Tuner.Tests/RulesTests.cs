/*
 * Checks the scaling, cell, axis and definition-loading rules of Live_Tuner by reaching its
 * non-public members through reflection. Static calls overloaded static methods, Cell and Put
 * build and edit a CellEntry, and Harness provides a loaded tuner, its ROM stream and its captured
 * message boxes. Each error test restores the broken value before breaking the next one, so only
 * one fault is active at a time.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Xunit;

namespace QuavaRex.Tests
{
    // The rules that the map jobs rest on: scaling expressions, cells, axis lookup, formats, map loading, definition includes.
    public class RulesTests
    {
        private static object Static(string name, params object[] args)
        {
            // Overloads share a name, so the match also compares the parameter count and the type
            // of the last argument; for example, doMath(string, float) and doMath(string) differ
            // in count.
            MethodInfo method = typeof(Live_Tuner).GetMethods(Harness.All).First(m => m.Name == name && m.GetParameters().Length == args.Length
                                                                              && m.GetParameters().Last().ParameterType == args.Last().GetType());
            return method.Invoke(null, args);
        }

        [Theory]
        [InlineData("x*10/32", 320f, 100f)]
        [InlineData("x*1000/256", 256f, 1000f)]
        [InlineData("14.7*128/x", 128f, 14.7f)]
        [InlineData("x-20", 15f, -5f)]
        [InlineData("x-40+2", 100f, 62f)]
        [InlineData("x*4+128", 100f, 528f)]
        [InlineData("(x-128)/4", 100f, -7f)]
        [InlineData("x", 7000f, 7000f)]
        [InlineData("x/2*3", 10f, 15f)]
        [InlineData("x ", 7000f, 7000f)]
        [InlineData(" (x-128)/4", 100f, -7f)]
        public void doMath_evaluates_scaling_expressions(string expression, float x, float expected)
        {
            // Traced for "(x-128)/4" at 100: 100-128 = -28, and -28/4 = -7. The leading and
            // trailing spaces in the last two cases must not change the result.
            Assert.Equal(expected, (float)Static("doMath", expression, x), 3);
        }

        [Theory]
        [InlineData("2*3+4", 10f)]
        [InlineData("8/2*2", 8f)]
        [InlineData("1-2+3", 2f)]
        public void doMath_without_x_keeps_the_order_of_its_operators(string expression, float expected)
        {
            // "8/2*2" gives 8 only when the operators are applied left to right (4*2), not as
            // 8/(2*2) = 2.
            Assert.Equal(expected, (float)Static("doMath", expression), 3);
        }

        [Theory]
        [InlineData("%.0f", 12.6f, "13")]
        [InlineData("%.1f", 12.64f, "12.6")]
        [InlineData("%.2f", 1.5f, "1.50")]
        [InlineData("%.3f", 0.25f, "0.250")]
        [InlineData("%d", 3f, "")]
        public void sprintf_knows_the_formats_of_the_definitions(string format, float value, string expected)
        {
            // The integer format "%d" is expected to give an empty string, not "3".
            Assert.Equal(expected, Static("sprintf", format, value));
        }

        private static object Cell(string storagetype, string toexpr = "x", string frexpr = "x")
        {
            // The true argument lets Activator use CellEntry's non-public constructor. The
            // defaults of min 0 and max 100 give the colormap tests a known range.
            object cell = Activator.CreateInstance(typeof(Live_Tuner).GetNestedType("CellEntry", Harness.All), true);
            Harness.Set(cell, "storagetype", storagetype);
            Harness.Set(cell, "toexpr", toexpr);
            Harness.Set(cell, "frexpr", frexpr);
            Harness.Set(cell, "min_value", 0f);
            Harness.Set(cell, "max_value", 100f);
            return cell;
        }

        private static void Put(object cell, string property, object value)
        {
            cell.GetType().GetProperty(property).SetValue(cell, value);
        }

        [Fact]
        public void CellEntry_keeps_each_storage_type_and_clamps_8_bit_values_at_255()
        {
            object int8 = Cell("int8");
            Put(int8, "rawValue", 200);
            // As int8, the raw value 200 reads back as 200-256 = -56; likewise 40000 as int16
            // becomes 40000-65536 = -25536.
            Assert.Equal(-56f, Harness.Get<float>(int8, "Value"));
            object int16 = Cell("int16");
            Put(int16, "rawValue", 40000);
            Assert.Equal(-25536, Harness.Get<int>(int16, "rawValue"));
            object uint16 = Cell("uint16");
            Put(uint16, "rawValue", 40000);
            Assert.Equal(40000, Harness.Get<int>(uint16, "rawValue"));
            object uint8 = Cell("uint8");
            Put(uint8, "rawValue", 300);
            Assert.Equal(255, Harness.Get<int>(uint8, "rawValue"));
            // With identity expressions, setting Value to 280 goes through the same 255 clamp as
            // setting rawValue to 300.
            Put(uint8, "Value", 280f);
            Assert.Equal(255f, Harness.Get<float>(uint8, "Value"));
        }

        [Fact]
        public void CellEntry_colormap_index_is_the_value_within_min_and_max_held_to_0_and_1()
        {
            object cell = Cell("uint8", "x/2", "x*2");
            Put(cell, "rawValue", 100);
            // With toexpr "x/2", raw 100 gives the Value 50, and (50-0)/(100-0) = 0.5.
            Assert.Equal(0.5f, Harness.Get<float>(cell, "colormap_index"), 3);
            Put(cell, "Value", 150f);
            // Setting Value to 150 goes past the top of the range, so the index stays at 1.
            Assert.Equal(1f, Harness.Get<float>(cell, "colormap_index"));
            Harness.Set(cell, "min_value", 60f);
            Put(cell, "Value", 20f);
            // After min is raised to 60, the Value 20 lies below the range and the index is held
            // at 0.
            Assert.Equal(0f, Harness.Get<float>(cell, "colormap_index"));
        }

        [Fact]
        public void CellEntry_undo_stops_at_the_loaded_value_and_redo_at_the_last_edit()
        {
            object cell = Cell("uint8");
            // The value set through rawValue is the loaded value. Undo returns to it and no
            // further, and it does not count as an edit.
            Put(cell, "rawValue", 10);
            Put(cell, "Value", 20f);
            Put(cell, "Value", 30f);
            Harness.Call(cell, "Undo");
            Assert.Equal(20f, Harness.Get<float>(cell, "Value"));
            Harness.Call(cell, "Undo");
            Harness.Call(cell, "Undo");
            // The third Undo has nothing left to undo, so the cell stays at 10 and reports no
            // change.
            Assert.Equal(10f, Harness.Get<float>(cell, "Value"));
            Assert.False(Harness.Get<bool>(cell, "hasChanged"));
            Harness.Call(cell, "Redo");
            Harness.Call(cell, "Redo");
            Harness.Call(cell, "Redo");
            // Two edits can be redone, so the third Redo is ignored.
            Assert.Equal(30f, Harness.Get<float>(cell, "Value"));

            // a cell held on + for a long time: more edits than the first history holds
            for (int i = 0; i < 300; i++)
                Put(cell, "Value", (float)(i % 100));
            // The last edit is 299 % 100 = 99.
            Assert.Equal(99f, Harness.Get<float>(cell, "Value"));
            for (int i = 0; i < 310; i++)
                Harness.Call(cell, "Undo");
            // 310 undos exceed the 300 edits, so the value falls back past all of them to the
            // loaded 10. The history therefore kept every edit.
            Assert.Equal(10f, Harness.Get<float>(cell, "Value"));
        }

        [Theory]
        [InlineData(5f, 0f)]
        [InlineData(15f, 0.5f)]
        [InlineData(30f, 1.5f)]
        [InlineData(50f, 2f)]
        public void Axis_Lookup_gives_the_fractional_index_of_a_value_on_an_axis(float value, float expected)
        {
            // The tuner is built without running its constructor, so Axis_Lookup is called with no
            // instance state set up.
            Live_Tuner tuner = (Live_Tuner)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Live_Tuner));
            // On the axis {10, 20, 40}, 30 lies between 20 and 40, giving 1 + (30-20)/(40-20) =
            // 1.5. Values outside the axis are held to the first or last index (0 and 2).
            Assert.Equal(expected, (float)Harness.Call(tuner, "Axis_Lookup", new float[] { 10f, 20f, 40f }, value), 3);
        }

        [Fact]
        public void Populate_MapSelector_refuses_a_missing_attribute_an_axis_that_does_not_match_the_ROM_and_a_memory_block_conflict()
        {
            using (Harness h = new Harness())
            {
                h.Open_Rom();
                Hashtable maps = h.Get<Hashtable>("maps");

                ((Hashtable)maps["Boost Target"]).Remove("scaling");
                // Each map must have a scaling attribute; its absence is reported by map name.
                Exception e = Assert.Throws<ApplicationException>(() => h.Call("Populate_MapSelector"));
                Assert.Equal("Error: No scaling attribute setup for map \"Boost Target\"", e.Message);
                ((Hashtable)maps["Boost Target"])["scaling"] = "Boost";

                ((Hashtable)maps["High Octane Timing Map"])["lt-memory-blk"] = "80a010";
                e = Assert.Throws<ApplicationException>(() => h.Call("Populate_MapSelector"));
                // Putting the timing map's memory block inside the fuel map's block is reported as
                // a conflict.
                Assert.Equal("Error: Memory Block for High Octane Fuel Map conflicts with High Octane Timing Map...", e.Message);
                ((Hashtable)maps["High Octane Timing Map"])["lt-memory-blk"] = "80a061"; // right after the fuel map's 7 + 90 bytes
                // With the block moved to the first free address, the map list builds without an
                // error.
                h.Call("Populate_MapSelector");
                ((Hashtable)maps["High Octane Timing Map"])["lt-memory-blk"] = "80a100";

                FileStream rom = h.Get<FileStream>("LocalROM");
                rom.Seek(0x61100 - 2, SeekOrigin.Begin);
                // Overwriting the two bytes just before this ROM offset is expected to make the
                // stored Y axis disagree with the definition.
                rom.Write(new byte[] { 0, 11 }, 0, 2);
                e = Assert.Throws<ApplicationException>(() => h.Call("Populate_MapSelector"));
                Assert.Equal("Error: The Y Axis for map \"High Octane Timing Map\" doesn't match the ROM, check the map & axis definition in EcuFlash!", e.Message);
            }
        }

        [Fact]
        public void XML_Load_XMLID_follows_the_include_chain_and_reports_an_include_that_no_file_holds()
        {
            using (Harness h = new Harness())
            {
                Stack chain = (Stack)h.Call("XML_Load_XMLID", new Stack(), "90550001");
                // The stack is read from the top, so the included base definition comes before the
                // file that includes it.
                Assert.Equal(new[] { "evo9base", "90550001" }, chain.Cast<XmlDocument>().Select(d => d.GetElementsByTagName("xmlid")[0].InnerText).ToArray());

                string metadata = Path.Combine(h.Dir, "rommetadata");
                Directory.CreateDirectory(metadata);
                File.Copy(Path.Combine(Harness.Repo, "stubs", "EcuFlash", "rommetadata", "mitsubishi", "evo", "90550001.xml"), Path.Combine(metadata, "90550001.xml"));
                h.Set("rommetadata_directory", metadata);
                // This directory holds only the including file, so the include cannot be resolved.
                // The load returns null and shows exactly one message.
                Assert.Null(h.Call("XML_Load_XMLID", new Stack(), "90550001"));
                Assert.Equal("ERROR: Definition file \"90550001.xml\" includes \"evo9base\" which isn't represented by any of the xml files in your metadata directory", h.Boxes.Single());
            }
        }
    }
}
