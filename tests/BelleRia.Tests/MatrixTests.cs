/*
 * Covers MatrixHandle's decision matrices on the BPM database: adding and renaming matrices and
 * dimensions, saving and reading cells, deleting, listing, looking up result cells by conditions,
 * and importing cells from an .xlsx. Seed writes a matrix straight into the four matrix tables
 * with predictable IDs. Handle methods then run inside a page request through Web.Get, and the
 * returned messages and JSON are checked along with the stored rows, read back through Cells and
 * Counts. Each test uses its own MIDs and names (suffixes 27, 28, 29), so tests sharing the
 * database do not see each other's rows. SeedLookup writes f28 only once for both lookup tests.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using BelleRia.Matrix;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;
using Xunit;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace BelleRia.Tests
{
    /// <summary>Decision matrices on the workflow database (BPM), from a page.</summary>
    [Collection("Web")]
    public class MatrixTests
    {
        /// <summary>A matrix: conditions {mid}c1.., results {mid}r1.. (OrderBy 1..), cells by row in
        /// column order as "value§key§code§name".</summary>
        private static void Seed(string mid, string name, int order, string[] conditions, string[] results, params string[][] rows)
        {
            Db.Execute("BPM", "INSERT INTO System_MatrixInfo (MID, MatrixName, OrderBy) VALUES (@p0, @p1, @p2)", mid, name, order);
            // Condition IDs are mid+"c"+n with OrderBy n, so a dimension's place in the array is
            // its place in the grid.
            for (int i = 0; i < conditions.Length; i++)
                Db.Execute("BPM", "INSERT INTO System_MatrixConditionInfo (CID, MID, ConditionName, OrderBy) VALUES (@p0, @p1, @p2, @p3)", mid + "c" + (i + 1), mid, conditions[i], i + 1);
            for (int i = 0; i < results.Length; i++)
                Db.Execute("BPM", "INSERT INTO System_MatrixResultInfo (RID, MID, ResultName, OrderBy) VALUES (@p0, @p1, @p2, @p3)", mid + "r" + (i + 1), mid, results[i], i + 1);
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                {
                    // Every cell string must contain three '§' separators, or v[3] throws. "1§§§"
                    // stores value 1 with empty key, code and name.
                    string[] v = rows[r][c].Split('§');
                    // Columns are laid out conditions first, then results. With two conditions,
                    // column index 3 maps to result 2, since 3 - 2 + 1 = 2, giving mid+"r2".
                    string did = c < conditions.Length ? mid + "c" + (c + 1) : mid + "r" + (c - conditions.Length + 1);
                    // RowNum and ColumnNum are stored 1-based.
                    Db.Execute("BPM", "INSERT INTO System_MatrixFinalInfo (MID, DID, RowNum, ColumnNum, LatticeValue, KeyID, Code, Name) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                        mid, did, r + 1, c + 1, v[0], v[1], v[2], v[3]);
                }
        }

        /// <summary>The stored cells of a matrix in grid order, "DID/row/column/value/key/code/name".</summary>
        private static string Cells(string mid)
        {
            // Ordered by row and column so the string does not depend on the order of insertion.
            DataTable dt = Db.Query("BPM", "SELECT * FROM System_MatrixFinalInfo WHERE MID = @p0 ORDER BY RowNum, ColumnNum", mid);
            return string.Join(" ", dt.Rows.Cast<DataRow>().Select(r => string.Join("/", r["DID"], r["RowNum"], r["ColumnNum"], r["LatticeValue"], r["KeyID"], r["Code"], r["Name"])));
        }

        /// <summary>Cells, conditions, results and matrix rows of a matrix.</summary>
        private static string Counts(string mid)
        {
            // Counted in the order cells, conditions, results, matrix rows. For example, "0 1 1 1"
            // means only the cells are gone.
            return string.Join(" ", new[] { "System_MatrixFinalInfo", "System_MatrixConditionInfo", "System_MatrixResultInfo", "System_MatrixInfo" }
                .Select(t => Db.Query("BPM", "SELECT COUNT(*) FROM " + t + " WHERE MID = @p0", mid).Rows[0][0]));
        }

        private static string Names(JToken list, string name)
        {
            // Reads one field from each element of a JSON array and joins the values with spaces.
            return string.Join(" ", list.Select(t => (string)t[name]));
        }

        // ---- Edit, list, read ----------------------------------------------------------------

        [Fact]
        public void OpMatrixAddsAMatrixWithItsNameAndDimensions()
        {
            string[] r = Web.Get("/Matrix/MatrixEdit.aspx", () =>
            {
                MatrixHandle h = new MatrixHandle();
                // Conditions are given out of OrderBy order. Reading back 部门 before 级别 shows
                // GetMatrix sorts dimensions by OrderBy. The new MID is not returned by OpMatrix,
                // so it is found through GetMatrixList by the name.
                string msg = h.OpMatrix("{MID:'',MatrixName:'新增矩阵27',OrderBy:5,C:[{ConditionName:'级别',OrderBy:2},{ConditionName:'部门',OrderBy:1}],R:[{ResultName:'审批人',OrderBy:1}]}", (int)OpType.AddNameAndDimension);
                return new[] { msg, h.GetMatrix((string)JArray.Parse(h.GetMatrixList("新增矩阵27"))[0]["MID"]) };
            });
            JObject m = JObject.Parse(r[1]);
            Assert.Equal("新增成功", r[0]);
            Assert.Equal("新增矩阵27 5", m["MatrixName"] + " " + m["OrderBy"]);
            Assert.Matches("^[0-9a-f]{32}$", (string)m["MID"]);
            Assert.Equal("部门 级别", Names(m["C"], "ConditionName"));
            Assert.Equal("审批人", Names(m["R"], "ResultName"));
            Assert.Matches("^[0-9A-Fa-f]{32}$", (string)m["C"][0]["CID"]);
            Assert.Empty(m["F"]);
        }

        [Fact]
        public void NamesMustBeGivenAndUniqueExceptForTheMatrixItself()
        {
            Seed("n27a", "名称甲27", 1, new string[0], new string[0]);
            Seed("n27b", "名称乙27", 2, new string[0], new string[0]);
            string r = Web.Get("/Matrix/MatrixEdit.aspx", () =>
            {
                MatrixHandle h = new MatrixHandle();
                // In order: adding an existing name is refused, and an empty name is refused.
                // Renaming n27a to n27b's name is refused. Keeping n27a's own name succeeds and
                // still saves its new OrderBy 4, and n27b is renamed freely.
                return string.Join(" ",
                    h.OpMatrix("{MID:'',MatrixName:'名称甲27',OrderBy:3,C:[{ConditionName:'部门',OrderBy:1}]}", (int)OpType.AddNameAndDimension),
                    h.OpMatrix("{MID:'',MatrixName:''}", (int)OpType.MatrixName),
                    h.OpMatrix("{MID:'n27a',MatrixName:'名称乙27',OrderBy:1}", (int)OpType.MatrixName),
                    h.OpMatrix("{MID:'n27a',MatrixName:'名称甲27',OrderBy:4}", (int)OpType.MatrixName),
                    h.OpMatrix("{MID:'n27b',MatrixName:'名称丙27',OrderBy:2}", (int)OpType.MatrixName));
            });
            Assert.Equal("新增失败，已经存在该名称的矩阵 请填写矩阵名称 编辑失败，已经存在该名称的矩阵 编辑成功 编辑成功", r);
            DataTable dt = Db.Query("BPM", "SELECT MID, MatrixName, OrderBy FROM System_MatrixInfo WHERE MatrixName LIKE N'名称%27' ORDER BY MID");
            Assert.Equal("n27a/名称甲27/4 n27b/名称丙27/2", string.Join(" ", dt.Rows.Cast<DataRow>().Select(x => string.Join("/", x.ItemArray))));
            // The refused add must leave no 部门 condition row behind without a matrix.
            Assert.Equal(0, Db.Query("BPM", "SELECT COUNT(*) FROM System_MatrixConditionInfo WHERE ConditionName = N'部门' AND MID NOT IN (SELECT MID FROM System_MatrixInfo)").Rows[0][0]);
        }

        [Fact]
        public void DimensionsAreRenamedInPlaceAndCellsSavedAndReadInGridOrder()
        {
            Seed("d27", "维度矩阵27", 1, new[] { "部门" }, new[] { "审批人" }, new[] { "旧§§§", "旧人§§§" });
            string[] r = Web.Get("/Matrix/MatrixEdit.aspx", () =>
            {
                MatrixHandle h = new MatrixHandle();
                // MatrixDimensionName renames by CID and RID. The IDs and the seeded cell 旧
                // survive, as the value read into kept shows.
                string renamed = h.OpMatrix("{MID:'d27',C:[{CID:'d27c1',ConditionName:'科室'}],R:[{RID:'d27r1',ResultName:'签核人'}]}", (int)OpType.MatrixDimensionName);
                string kept = h.GetMatrix("d27");
                // Cells are sent out of grid order and include '&' and '<>' to show values are
                // stored as given. Saving replaces the seeded 旧 row, since exactly four cells
                // remain.
                string saved = h.OpMatrix("{MID:'d27',F:[{DID:'d27r1',RowNum:2,ColumnNum:2,LatticeValue:'王五',KeyID:'u3',Code:'E3',Name:'王五'},"
                    + "{DID:'d27c1',RowNum:2,ColumnNum:1,LatticeValue:'人事&<行政>',KeyID:'K2',Code:'D02',Name:'人事'},"
                    + "{DID:'d27r1',RowNum:1,ColumnNum:2,LatticeValue:'张三',KeyID:'u1',Code:'E1',Name:'张三'},"
                    + "{DID:'d27c1',RowNum:1,ColumnNum:1,LatticeValue:'财务部',KeyID:'K1',Code:'D01',Name:'财务'}]}", (int)OpType.MatrixData);
                // An empty F array only returns a message; the four cells saved just before are
                // still read back afterwards.
                string empty = h.OpMatrix("{MID:'d27',F:[]}", (int)OpType.MatrixData);
                DataTable t = h.GetMatrixTable("d27");
                // GetMatrixTable's rows have no ORDER BY: rows are compared unordered, cells in column order.
                string table = string.Join(",", t.Columns.Cast<DataColumn>().Select(c => c.ColumnName)) + " "
                    + string.Join(" | ", t.Rows.Cast<DataRow>().Select(x => string.Join(" ", x.ItemArray)).OrderBy(v => v, StringComparer.Ordinal));
                return new[] { renamed, kept, saved, empty, h.GetMatrix("d27"), table };
            });
            JObject k = JObject.Parse(r[1]), after = JObject.Parse(r[4]);
            Assert.Equal("更新矩阵维度名称成功", r[0]);
            Assert.Equal("d27c1 科室 d27r1 签核人 旧", k["C"][0]["CID"] + " " + k["C"][0]["ConditionName"] + " " + k["R"][0]["RID"] + " " + k["R"][0]["ResultName"] + " " + k["F"][0]["LatticeValue"]);
            Assert.Equal("更新矩阵数据成功 没有要保存的矩阵数据", r[2] + " " + r[3]);
            Assert.Equal("1/1/d27c1/财务部/K1/D01/财务 1/2/d27r1/张三/u1/E1/张三 2/1/d27c1/人事&<行政>/K2/D02/人事 2/2/d27r1/王五/u3/E3/王五",
                string.Join(" ", after["F"].Select(f => string.Join("/", f["RowNum"], f["ColumnNum"], f["DID"], f["LatticeValue"], f["KeyID"], f["Code"], f["Name"]))));
            // GetMatrixTable names its columns 第1列, 第2列 and so on, and renders each cell as
            // value§key§code§name.
            Assert.Equal("第1列,第2列 人事&<行政>§K2§D02§人事 王五§u3§E3§王五 | 财务部§K1§D01§财务 张三§u1§E1§张三", r[5]);
        }

        [Fact]
        public void DimensionsAreReplacedWithNewColumnsAndTheCellsDropped()
        {
            Seed("e27", "换维矩阵27", 1, new[] { "部门" }, new[] { "审批人" }, new[] { "财务部§K1§D01§财务", "张三§u1§E1§张三" });
            string[] r = Web.Get("/Matrix/MatrixEdit.aspx", () =>
            {
                MatrixHandle h = new MatrixHandle();
                // MatrixDimension replaces all dimensions with new IDs, none derived from the MID,
                // and drops the cells. Results come back by OrderBy, 审批人 before 抄送. Without a MID
                // nothing is saved.
                return new[] {
                    h.OpMatrix("{MID:'e27',C:[{ConditionName:'岗位',OrderBy:1}],R:[{ResultName:'抄送',OrderBy:2},{ResultName:'审批人',OrderBy:1}]}", (int)OpType.MatrixDimension),
                    h.OpMatrix("{MID:'',C:[{ConditionName:'岗位',OrderBy:1}]}", (int)OpType.MatrixDimension),
                    h.GetMatrix("e27") };
            });
            JObject m = JObject.Parse(r[2]);
            Assert.Equal("更新矩阵维度信息成功 条件维度和结果维度信息属于未知矩阵，无法保存", r[0] + " " + r[1]);
            Assert.Equal("岗位|审批人 抄送", Names(m["C"], "ConditionName") + "|" + Names(m["R"], "ResultName"));
            Assert.DoesNotContain("e27", (string)m["C"][0]["CID"] + m["R"][0]["RID"]);
            Assert.Empty(m["F"]);
            // Nothing is left in the cells table, with one condition, two results and the matrix
            // itself remaining.
            Assert.Equal("0 1 2 1", Counts("e27"));
        }

        [Fact]
        public void DeletesDataThenDimensionsThenTheMatrix()
        {
            // Three identical matrices, one for each kind of delete.
            foreach (string mid in new[] { "x27a", "x27b", "x27c" })
                Seed(mid, "删除矩阵" + mid, 1, new[] { "部门" }, new[] { "审批人" }, new[] { "财务部§K1§D01§财务", "张三§u1§E1§张三" });
            string r = Web.Get("/Matrix/MatrixEdit.aspx", () =>
            {
                MatrixHandle h = new MatrixHandle();
                return string.Join(" ", h.OpMatrix("{MID:'x27a'}", (int)OpType.DelData), h.OpMatrix("{MID:'x27b'}", (int)OpType.DelDimension),
                    h.OpMatrix("{MID:'x27c'}", (int)OpType.DelMatrix));
            });
            Assert.Equal("删除矩阵数据成功 删除矩阵维度信息成功 删除矩阵成功", r);
            // DelData removes only cells, DelDimension removes cells and dimensions, and DelMatrix
            // removes everything including the matrix row.
            Assert.Equal("0 1 1 1|0 0 0 1|0 0 0 0", Counts("x27a") + "|" + Counts("x27b") + "|" + Counts("x27c"));
        }

        [Fact]
        public void ListsByOrderWithAnOptionalNameFilterAndReadsABlankMatrixForAnEmptyId()
        {
            // High OrderBy values keep these matrices in a known order. The list sorts by OrderBy,
            // not by name, so l27b (9000) comes before l27a (9001).
            Seed("l27a", "清单乙27", 9001, new string[0], new string[0]);
            Seed("l27b", "清单甲27", 9000, new string[0], new string[0]);
            Seed("l27c", "其他27", 9002, new string[0], new string[0]);
            string[] r = Web.Get("/Matrix/MatrixList.aspx", () =>
            {
                MatrixHandle h = new MatrixHandle();
                // Null and an empty filter are both expected to list every matrix; "清单" keeps only
                // names containing it.
                return new[] { h.GetMatrixList("清单"), h.GetMatrixList(null), h.GetMatrixList(""), h.GetMatrix(""), h.GetMatrix("nosuch") };
            });
            Assert.Equal("[{\"MID\":\"l27b\",\"MName\":\"清单甲27\",\"TitleInfo\":null},{\"MID\":\"l27a\",\"MName\":\"清单乙27\",\"TitleInfo\":null}]", r[0]);
            Assert.Equal("l27b l27a l27c", string.Join(" ", JArray.Parse(r[1]).Select(t => (string)t["MID"]).Where(m => m.StartsWith("l27"))));
            Assert.Equal(r[1], r[2]);
            // An empty ID gives a blank matrix whose OrderBy is 9003, one above l27c's 9002, the
            // largest value seeded here.
            Assert.Equal("{\"MID\":\"\",\"MatrixName\":\"\",\"OrderBy\":9003,\"C\":[],\"R\":[],\"F\":[]}", r[3]);
            // An unknown MID gives null name and ID and OrderBy 0 instead of an error.
            Assert.Equal("{\"MID\":null,\"MatrixName\":null,\"OrderBy\":0,\"C\":[],\"R\":[],\"F\":[]}", r[4]);
        }

        // ---- Look up -------------------------------------------------------------------------

        private static void SeedLookup()
        {
            // Seeds only once, so the two lookup tests can run in either order against the same
            // f28.
            if (Db.Query("BPM", "SELECT MID FROM System_MatrixInfo WHERE MID = 'f28'").Rows.Count > 0)
                return;
            // The grid: row 1 is 财务部/1 → 张三, 李四. Row 2 is 财务部/2 → 王五, 李四. Row 3 is 人事部/1 → 赵六 and
            // empty. Row 4 is 人事部/2 → 张三 and empty.
            Seed("f28", "费用矩阵28", 1, new[] { "部门", "级别" }, new[] { "审批人", "抄送" },
                new[] { "财务部§K1§D01§财务", "1§§§", "张三§u1§E1§张三", "李四§u2§E2§李四" },
                new[] { "财务部§K1§D01§财务", "2§§§", "王五§u3§E3§王五", "李四§u2§E2§李四" },
                new[] { "人事部§K2§D02§人事", "1§§§", "赵六§u4§E4§赵六", "§§§" },
                new[] { "人事部§K2§D02§人事", "2§§§", "张三§u1§E1§张三", "§§§" });
        }

        /// <summary>Row and value of each cell found, by row.</summary>
        private static string Find(string result, string sets)
        {
            // M names the matrix, R the result column and C the condition sets. Found cells are
            // sorted by row and rendered as row number plus value, for example "3赵六".
            return string.Join(",", MatrixHandle.GetFromMatrix("{'M':'费用矩阵28','R':'" + result + "','C':[" + sets + "]}")
                .OrderBy(m => m.RowNum).Select(m => m.RowNum + m.LatticeValue));
        }

        [Fact]
        public void GetFromMatrixGivesTheResultCellOfTheRowMeetingAllConditions()
        {
            SeedLookup();
            // "#K1" picks rows 1 and 2 by key, and 级别 "2" narrows to row 2. The 审批人 cell there is
            // column 3, 王五.
            string found = Web.Get("/Matrix/Lookup.aspx", () => string.Join(" ",
                MatrixHandle.GetFromMatrix("{\"M\":\"费用矩阵28\",\"R\":\"审批人\",\"C\":[{\"部门\":\"#K1\",\"级别\":\"2\"}]}")
                    .Select(f => string.Join("/", f.DID, f.RowNum, f.ColumnNum, f.LatticeValue, f.KeyID, f.Code, f.Name))));
            Assert.Equal("f28r1/2/3/王五/u3/E3/王五", found);
        }

        [Fact]
        public void ConditionsMatchByKeyCodeNameOrValueAndSetsMergeWithoutDuplicates()
        {
            SeedLookup();
            // Prefixes choose the field compared: '$' code, '@' name, '#' key, and none the cell
            // value. For example, $D02 with 级别 1 leaves only row 3, 赵六, and @人事 matches rows 3 and
            // 4.
            string r = Web.Get("/Matrix/Lookup.aspx", () => string.Join(" | ",
                Find("审批人", "{'部门':'$D02','级别':'1'}"),
                Find("审批人", "{'部门':'@人事'}"),
                Find("审批人", "{'部门':'财务部'}"),
                Find("抄送", "{'级别':'2'}"),
                Find("审批人", "{'部门':'#K1','级别':'3'}"),
                Find("审批人", "{'岗位':'1'}"),
                Find("审批人", "{'部门':'#K1'},{'级别':'1'}"),
                Find("审批", "{'部门':'#K1'}"),
                string.Join(",", MatrixHandle.GetFromMatrix("{'M':'无此矩阵','R':'审批人','C':[{'部门':'#K1'}]}").Select(m => m.LatticeValue))));
            // 抄送 with 级别 2 gives row 2 李四 and row 4's empty cell, shown as "4". No match, an
            // unknown condition, a partial result name or an unknown matrix all give nothing. Two
            // sets merge rows 1, 2 and 3 with row 1 listed once.
            Assert.Equal("3赵六 | 3赵六,4张三 | 1张三,2王五 | 2李四,4 |  |  | 1张三,2王五,3赵六 |  | ", r);
        }

        // ---- Import from Excel ---------------------------------------------------------------

        /// <summary>An .xlsx of one sheet holding the rows given, as inline strings.</summary>
        private static MemoryStream Xlsx(params string[][] rows)
        {
            MemoryStream ms = new MemoryStream();
            // The document writes into ms when disposed, leaving ms open to be rewound and read.
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(ms, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wb = doc.AddWorkbookPart();
                wb.Workbook = new X.Workbook();
                WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                X.SheetData data = new X.SheetData();
                foreach (string[] cells in rows)
                    data.Append(new X.Row(cells.Select(c => new X.Cell { DataType = X.CellValues.InlineString, InlineString = new X.InlineString(new X.Text(c)) })));
                ws.Worksheet = new X.Worksheet(data);
                // The sheet is registered under its part's relationship ID; without that entry the
                // workbook has no readable sheet.
                wb.Workbook.AppendChild(new X.Sheets(new X.Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Sheet1" }));
            }
            ms.Position = 0;
            return ms;
        }

        [Fact]
        public void ImportFormExcelReplacesTheCellsWithTheFirstSheet()
        {
            Seed("i29", "导入矩阵29", 1, new[] { "部门", "级别" }, new[] { "审批人" }, new[] { "旧§§§", "旧§§§", "旧人§§§" });
            // Swaps the condition order so 级别 (i29c2) comes first and 部门 (i29c1) second, matching
            // the Excel headers 级别, 部门, 审批人.
            Db.Execute("BPM", "UPDATE System_MatrixConditionInfo SET OrderBy = 3 - OrderBy WHERE MID = 'i29'");
            string r = Web.Get("/Matrix/MatrixImport.aspx", () =>
            {
                string msg;
                bool ok = new MatrixHandle().ImportFormExcel(Xlsx(new[] { "级别", "部门", "审批人" },
                    new[] { "1§§§", "财务部§K1§D01§财务", "张三§u1§E1§张三" }, new[] { "2§§§", "人事部§K2§D02§人事", "王五§u3§E3§王五" }), "i29", out msg);
                return ok + " " + msg;
            });
            Assert.Equal("True 导入数据成功", r);
            // Column 1 maps to i29c2 by that order, and "1§§§" stores value 1 with empty parts.
            // The three seeded 旧 cells are gone.
            Assert.Equal("i29c2/1/1/1/// i29c1/1/2/财务部/K1/D01/财务 i29r1/1/3/张三/u1/E1/张三 i29c2/2/1/2/// i29c1/2/2/人事部/K2/D02/人事 i29r1/2/3/王五/u3/E3/王五", Cells("i29"));
        }

        [Fact]
        public void ImportIsRefusedForOtherColumnsOrCellsWithoutTheirPartsAndLeavesTheCells()
        {
            Seed("j29", "导入矩阵j29", 1, new[] { "部门" }, new[] { "审批人" }, new[] { "财务部§K1§D01§财务", "张三§u1§E1§张三" });
            string before = Cells("j29");
            string r = Web.Get("/Matrix/MatrixImport.aspx", () =>
            {
                MatrixHandle h = new MatrixHandle();
                string a, b, c;
                // The non-short-circuit '|' runs all three imports. The first has an extra 级别
                // column and fails the dimension match. The second has a cell with no '§' parts
                // and fails while splitting. The third names a matrix that does not exist.
                bool ok = h.ImportFormExcel(Xlsx(new[] { "部门", "级别", "审批人" }, new[] { "人事部§K2§D02§人事", "1§§§", "王五§u3§E3§王五" }), "j29", out a)
                    | h.ImportFormExcel(Xlsx(new[] { "部门", "审批人" }, new[] { "人事部§K2§D02§人事", "王五" }), "j29", out b)
                    | h.ImportFormExcel(Xlsx(new[] { "部门", "审批人" }, new[] { "人事部§K2§D02§人事", "王五§u3§E3§王五" }), "nosuch", out c);
                return ok + "|" + a + "|" + b + "|" + c;
            });
            Assert.Equal("False|找到矩阵维度信息和导入的矩阵维度信息不符|导入数据失败，错误原因：Index was outside the bounds of the array.|未找到矩阵维度信息", r);
            // None of the refused imports may touch the stored cells.
            Assert.Equal(before, Cells("j29"));
        }
    }
}
