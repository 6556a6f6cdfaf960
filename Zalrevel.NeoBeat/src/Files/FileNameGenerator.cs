/*
 * Names a file after the date as yyyy-MM-dd_HHmmss, adding an underscore and the serial number
 * unless it is blank.
 */
using System;

namespace Zalrevel.NeoBeat.Files
{
    public static class FileNameGenerator
    {
        public static string GetFileName(DateTime date, string serialNumber)
        {
	        if (string.IsNullOrWhiteSpace(serialNumber))
	        {
		        return $"{date:yyyy-MM-dd_HHmmss}";
	        }

	        return $"{date:yyyy-MM-dd_HHmmss}_{serialNumber}";
        }
    }	
}
