/*
 * Reply for one uploaded chunk. It echoes the chunk's file, device and position fields and adds
 * flags for whether this chunk succeeded and whether the whole upload completed. The three
 * factories cover error, accepted-but-incomplete and finished.
 */
namespace Telvevan.Core.Data
{
    public class UploadResult
    {
        public bool IsUploadSuccess { get; set; }
        /// <summary>
        /// Only Complete sets this; FromError and Success leave it false.
        /// </summary>
        public bool IsUploadCompleted { get; set; }
        public string FileName { get; set; }
        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }
        public int Total { get; set; }
        public int Order { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// chunk must not be null, since its fields are read for the echo.
        /// </summary>
        public static UploadResult FromError(string error, FibxChunck chunk)
        {
            return new UploadResult
            {
                IsUploadSuccess = false,
                IsUploadCompleted = false,
                Error = error,
                FileName = chunk.FileName,
                SerialNumber = chunk.SerialNumber,
                MacAddress = chunk.MacAddress,
                Total = chunk.Total,
                Order = chunk.Order
            };
        }

        /// <summary>
        /// Accepts a chunk without finishing the upload; chunk must not be null, and Error stays
        /// null.
        /// </summary>
        public static UploadResult Success(FibxChunck chunk)
        {
            return new UploadResult
            {
                IsUploadSuccess = true,
                IsUploadCompleted = false,
                FileName = chunk.FileName,
                SerialNumber = chunk.SerialNumber,
                MacAddress = chunk.MacAddress,
                Total = chunk.Total,
                Order = chunk.Order
            };
        }

        /// <summary>
        /// Marks the upload finished, with both flags true; chunk must not be null.
        /// </summary>
        public static UploadResult Complete(FibxChunck chunk)
        {
            return new UploadResult
            {
                IsUploadSuccess = true,
                IsUploadCompleted = true,
                FileName = chunk.FileName,
                SerialNumber = chunk.SerialNumber,
                MacAddress = chunk.MacAddress,
                Total = chunk.Total,
                Order = chunk.Order
            };
        }
    }
}
