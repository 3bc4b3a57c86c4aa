// Stand-in for IronXL.Excel (not served here): the workbook, sheet and cell members that
// SMLoggerFree calls, handing on to ClosedXML, which writes the .xlsx file.
using ClosedXML.Excel;

namespace IronXL
{
  public enum ExcelFileFormat
  {
    XLSX,
  }

  public class WorkBook
  {
    private readonly XLWorkbook workbook = new XLWorkbook();

    public static WorkBook Create(ExcelFileFormat format)
    {
      return new WorkBook();
    }

    public WorkSheet CreateWorkSheet(string name)
    {
      return new WorkSheet(workbook.AddWorksheet(name));
    }

    public void SaveAs(string path)
    {
      workbook.SaveAs(path);
    }
  }

  public class WorkSheet
  {
    private readonly IXLWorksheet sheet;

    internal WorkSheet(IXLWorksheet sheet)
    {
      this.sheet = sheet;
    }

    public Range this[string address] => new Range(sheet.Cell(address));
  }

  public class Range
  {
    private readonly IXLCell cell;

    internal Range(IXLCell cell)
    {
      this.cell = cell;
    }

    public object Value
    {
      set => cell.Value = XLCellValue.FromObject(value);
    }
  }
}
