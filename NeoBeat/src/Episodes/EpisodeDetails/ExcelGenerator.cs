/*
 * Builds an Excel workbook for one stored episode and writes it to the caller's stream. The sheet
 * has three parts: six label/value rows of episode metadata, then a blank row, then a styled
 * column-header row, then one row per parsed parameter sample. Event data and parameter data both
 * arrive as base64 strings on the episode and are decoded before use. GetHeaderStyle creates a new
 * grey-filled bold style on each call, and AddTopHeader fills one metadata row.
 */
using System;
using System.Globalization;
using System.IO;
using Zalrevel.NeoBeat.Files.EventData;
using NeoBeat.AppResources;
using NeoBeat.Models.Db;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

using Zalrevel.NeoBeat;

namespace NeoBeat.Episodes.EpisodeDetails
{
  public static class ExcelGenerator
  {
    /// <summary>
    /// Shared fill colour given to each style that GetHeaderStyle builds.
    /// </summary>
    private static readonly XSSFColor Grey5Percent = new XSSFColor(new byte[] { 242, 242, 242 });

    public static void WriteEpisodeToStream(DbEpisode episode, Stream stream, string sheetTitle)
    {
      var workbook = new XSSFWorkbook();
      // Excel allows 31 characters in a sheet name; longer titles are cut, as Excel does.
      var sheet = workbook.CreateSheet(NPOI.SS.Util.WorkbookUtil.CreateSafeSheetName(sheetTitle));

      // NPOI measures column width in 1/256ths of a character, so column A is about 22 characters
      // wide and fits the metadata labels.
      sheet.SetColumnWidth(0, 256 * 22);

      var titleFont = workbook.CreateFont();
      titleFont.IsBold = true;
      var headerStyle = GetHeaderStyle(workbook, titleFont);
      // Convert.FromBase64String throws FormatException if the stored text is not valid base64,
      // and then nothing is written to the stream.
      var eventData = new EventData(Convert.FromBase64String(episode.EventDataContentBase64));

      // Row cursor. The six metadata rows take rows 0–5, the extra increment leaves row 6 blank,
      // the table header lands on row 7, and samples start at row 8.
      var index = 0;
      AddTopHeader(sheet, index++, headerStyle, Localization.CaseId, episode.EpisodeId);
      // The timestamp is cast to uint and formatted with the invariant culture, so the cell text
      // does not depend on the device locale.
      AddTopHeader(sheet, index++, headerStyle, Localization.EpisodeStart, TimestampParser.GetDateWithOffsetFromTimeStamp((uint)episode.TimeStamp, episode.UtcOffset).ToString(EpisodeCSVProvider.DateTimeFormat, CultureInfo.InvariantCulture));
      AddTopHeader(sheet, index++, headerStyle, Localization.UDILabel, eventData.DeviceIdentifier);
      AddTopHeader(sheet, index++, headerStyle, Localization.FirmwareVersion, episode.Firmware);
      AddTopHeader(sheet, index++, headerStyle, Localization.EpisodIsClinicalSession, episode.EpisodeType == EpisodeType.ClinicalSignOff ? Localization.Yes : Localization.No);
      AddTopHeader(sheet, index++, headerStyle, Localization.SQLabel, Localization.SQValue);
      index++;

      // Parsing depends on the firmware version, and new Version throws if episode.Firmware is not
      // in version form.
      var data = ParameterizedDataParser.Parse(Convert.FromBase64String(episode.ParameterDataContentBase64), new Version(episode.Firmware));
      var headerRow = sheet.CreateRow(index++);
      // Triple height gives room for the wrapped header text set below.
      headerRow.Height = (short)(headerRow.Height * 3);
      var headers = new[]
      {
        Localization.ExcelTableHeader1,
        Localization.ExcelTableHeader2,
        Localization.SignalQuality,
        Localization.ExcelTableHeader4,
        Localization.ExcelTableHeader5,
        Localization.ExcelTableHeader6,
        Localization.ExcelTableHeader7
      };
      var cellIndex = 0;
      // A second style object is needed here, because changing wrap, alignment and border on
      // headerStyle would also restyle the metadata labels.
      var cellStyle = GetHeaderStyle(workbook, titleFont);
      cellStyle.WrapText = true;
      cellStyle.Alignment = HorizontalAlignment.Center;
      cellStyle.VerticalAlignment = VerticalAlignment.Center;
      cellStyle.BorderBottom = BorderStyle.Thin;
      cellStyle.BottomBorderColor = IndexedColors.Black.Index;
      foreach (var header in headers)
      {
        var cell = headerRow.CreateCell(cellIndex++);
        cell.SetCellValue(header);
        cell.CellStyle = cellStyle;
      }

      foreach (var line in data)
      {
        var row = sheet.CreateRow(index++);
        cellIndex = 0;

        // Cells are written in the same order as the headers array, so each value sits under its
        // header; keep both lists in step.
        row.CreateCell(cellIndex++).SetCellValue(line.TimeStamp);
        row.CreateCell(cellIndex++).SetCellValue(line.HeartRate);
        row.CreateCell(cellIndex++).SetCellValue(line.SignalQuality);
        row.CreateCell(cellIndex++).SetCellValue(line.AccelerateEnergy);
        row.CreateCell(cellIndex++).SetCellValue(line.AccelerateX);
        row.CreateCell(cellIndex++).SetCellValue(line.AccelerateY);
        row.CreateCell(cellIndex++).SetCellValue(line.AccelerateZ);
      }

      workbook.Write(stream);
    }

    private static ICellStyle GetHeaderStyle(IWorkbook workbook, IFont font)
    {
      var style = (XSSFCellStyle)workbook.CreateCellStyle();
      style.SetFillForegroundColor(Grey5Percent);
      style.FillPattern = FillPattern.SolidForeground;
      style.SetFont(font);

      return style;
    }

    /// <summary>
    /// Puts the label in column A with the header style and the value in column B with no style. A
    /// null value leaves the B cell blank instead of failing.
    /// </summary>
    private static void AddTopHeader(ISheet sheet, int rowIndex, ICellStyle headerStyle, string headerText, string value)
    {
      var row = sheet.CreateRow(rowIndex);

      var headerCell = row.CreateCell(0);
      headerCell.SetCellValue(headerText);
      headerCell.CellStyle = headerStyle;

      var valueCell = row.CreateCell(1);
      if (value != null)
        valueCell.SetCellValue(value);
    }
  }
}
