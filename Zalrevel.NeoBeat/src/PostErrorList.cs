/*
 * Turns a one-byte power-on self-test result into a list of errors, one per set bit, and renders
 * that list as text or as CSV hex codes. The constructor walks the eight bits from least to most
 * significant and asks CreatePostErrorByIndex for each set bit, so the list is ordered by bit.
 * PostError holds a single entry and maps its name to display text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;


namespace Zalrevel.NeoBeat
{
    public class PostErrorList
    {
        /// <summary>
        /// True only when the byte was 0; set once in the constructor.
        /// </summary>
        public bool PostOk { get; set; }

        List<PostError> PostsErrors = new List<PostError>();

        public PostErrorList(byte postByte)
        {
            // A BitArray over one byte has eight bits, with index 0 as the least significant, so
            // 0x21 sets indices 0 and 5, giving Program and Accelerometer.
            var bitArray = new BitArray(new byte[] { postByte });
            for (int i = 0; i < bitArray.Length; i++)
            {
                if (bitArray[i])
                {
                    var postError = CreatePostErrorByIndex(i);

                    PostsErrors.Add(postError);
                }
            }

            PostOk = (PostsErrors.Count == 0);
        }

        /// <summary>
        /// Gives one line per error, as display name and hex code; a zero byte gives the single
        /// text No errors (0x00).
        /// </summary>
        public override string ToString()
        {
            if (PostsErrors.Count == 0)
            {
                return "No errors (0x00)";
            }
            var sb = new StringBuilder();
            PostsErrors.ForEach(error =>
            {
                sb.AppendLine(error.PostErrorNameDisplayable + " (" + error.HexNumber + ")");
            });

            return sb.ToString();
        }

        /// <summary>
        /// Each code is followed by a comma, so 0x21 gives 0x01,0x20, with a trailing comma; no
        /// errors gives 0x00.
        /// </summary>
        public string HexCodesToCSV()
        {
            if (PostsErrors.Count == 0)
            {
                return "0x00";
            }
            var sb = new StringBuilder();
            PostsErrors.ForEach(error =>
            {
                sb.Append(error.HexNumber + ",");
            });

            return sb.ToString();
        }

        /// <summary>
        /// Maps a bit index to its fixed error: bit n gets hex code 1 shifted left n, and bits 0,
        /// 1, 4, 5 and 7 are critical, while 2, 3 and 6 keep IsCritical false by default. Indices
        /// outside 0–7 give an Unknown entry with BitIndex -1 and an empty hex code.
        /// </summary>
        PostError CreatePostErrorByIndex(int index)
        {
            var postError = new PostError();
            switch (index)
            {
                case 0:
                    postError.PostErrorName = PostErrorName.Program;
                    postError.BitIndex = index;
                    postError.IsCritical = true;
                    postError.HexNumber = "0x01";
                    return postError;
                case 1:
                    postError.PostErrorName = PostErrorName.Calibration;
                    postError.BitIndex = index;
                    postError.IsCritical = true;
                    postError.HexNumber = "0x02";
                    return postError;
                case 2:
                    postError.PostErrorName = PostErrorName.DataMemory;
                    postError.BitIndex = index;
                    postError.HexNumber = "0x04";
                    return postError;
                case 3:
                    postError.PostErrorName = PostErrorName.RTCCrystal;
                    postError.BitIndex = index;
                    postError.HexNumber = "0x08";
                    return postError;
                case 4:
                    postError.PostErrorName = PostErrorName.DisplayDriver;
                    postError.BitIndex = index;
                    postError.IsCritical = true;
                    postError.HexNumber = "0x10";
                    return postError;
                case 5:
                    postError.PostErrorName = PostErrorName.Accelerometer;
                    postError.BitIndex = index;
                    postError.IsCritical = true;
                    postError.HexNumber = "0x20";
                    return postError;
                case 6:
                    postError.PostErrorName = PostErrorName.LightSensor;
                    postError.BitIndex = index;
                    postError.HexNumber = "0x40";
                    return postError;
                case 7:
                    postError.PostErrorName = PostErrorName.EcgAnalogSignalChain;
                    postError.BitIndex = index;
                    postError.IsCritical = true;
                    postError.HexNumber = "0x80";
                    return postError;
                default:
                    postError.PostErrorName = PostErrorName.Unknown;
                    postError.BitIndex = -1;
                    postError.IsCritical = false;
                    postError.HexNumber = "";
                    return postError;
            }
        }
    }
    
    /// <summary>
    /// One self-test error: its enum name, source bit, criticality and hex code as text.
    /// </summary>
    public class PostError
    {
        public PostErrorName PostErrorName { get; set; }
        public int BitIndex { get; set; }
        public bool IsCritical { get; set; }
        public string HexNumber { get; set; }

        /// <summary>
        /// Display text for each named error; any other value, including Unknown, gives Unknown
        /// error.
        /// </summary>
        public string PostErrorNameDisplayable
        {
            get
            {
                switch (this.PostErrorName)
                {
                    case PostErrorName.Program:
                        return "Error: Program memory checksum";
                    case PostErrorName.Calibration:
                        return "Error: Calibration memory checksum";
                    case PostErrorName.DataMemory:
                        return "Error: Data memory";
                    case PostErrorName.RTCCrystal:
                        return "Error: RTC crystal";
                    case PostErrorName.DisplayDriver:
                        return "Error: Display driver communication";
                    case PostErrorName.Accelerometer:
                        return "Error: Accelerometer communication";
                    case PostErrorName.LightSensor:
                        return "Error: Light sensor communication";
                    case PostErrorName.EcgAnalogSignalChain:
                        return "Error: ECG analog signal chain";
                    default:
                        return "Unknown error";
                }
            }
        }
    }
}
