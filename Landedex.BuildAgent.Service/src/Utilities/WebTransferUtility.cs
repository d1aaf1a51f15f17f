/*
 * Each call makes its own HttpClient and checks the status with EnsureSuccessStatusCode, so any
 * non-success answer throws HttpRequestException. Downloads and uploads both stream in 81920-byte
 * pieces through Copy, which reports progress after each piece. Uploads do this through
 * ProgressStreamContent while HttpClient writes the request body. The Azure upload only adds the
 * blob type header and otherwise takes the same PUT path as the plain upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Landedex.Utilities
{
    /// <summary>
    /// Moves files to and from storage URLs with HTTP PUT, GET and DELETE, reporting progress as
    /// (total bytes, bytes done, percent) over a transfer of several files: totalSize is the
    /// size of all of them and totalDoneBefore what earlier files moved. Multi-cloud storage
    /// (LandeDex's own, Rackspace) takes the headers it is given as they are.
    /// </summary>
    public static class WebTransferUtility
    {
        private const int BUFFER_SIZE = 81920;

        public static async Task DeleteResource(string url, bool isMultiCloudProvider)
        {
            using var client = new HttpClient();
            using var response = await client.DeleteAsync(url);
            response.EnsureSuccessStatusCode();
        }

        public static async Task DownloadWithProgress(string url, long size, string destinationPath, int timeoutMs, Dictionary<string, string> headers,
            Action<long, long, int> progress, bool isMultiCloudProvider, long totalSize, long totalDoneBefore)
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            AddHeaders(request, headers);
            // Returns once the headers arrive, so the body is read as a stream rather than
            // buffered whole in memory.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // Checked before the file is created, so a failed answer leaves any existing file at
            // destinationPath untouched.
            response.EnsureSuccessStatusCode();

            // destinationPath needs a directory part, since a bare file name gives an empty
            // directory name and CreateDirectory throws ArgumentException on it.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
            using var source = await response.Content.ReadAsStreamAsync();
            using var destination = File.Create(destinationPath);
            await Copy(source, destination, progress, totalSize, totalDoneBefore);
        }

        public static Task UploadWithProgress(string filePath, string url, int timeoutMs, Dictionary<string, string> headers,
            Action<long, long, int> progress, bool isMultiCloudProvider, long totalSize, long totalDoneBefore)
        {
            return Upload(filePath, url, timeoutMs, headers, progress, totalSize, totalDoneBefore);
        }

        /// <summary>
        /// Azure blob storage takes a single PUT as a block blob.
        /// </summary>
        public static Task UploadWithProgressAzure(string filePath, string url, int timeoutMs, Dictionary<string, string> headers,
            Action<long, long, int> progress, long totalSize, long totalDoneBefore)
        {
            // Copies the caller's headers so their dictionary is not changed. The indexer replaces
            // any x-ms-blob-type they gave.
            var azureHeaders = new Dictionary<string, string>(headers ?? new Dictionary<string, string>()) { ["x-ms-blob-type"] = "BlockBlob" };
            return Upload(filePath, url, timeoutMs, azureHeaders, progress, totalSize, totalDoneBefore);
        }

        private static async Task Upload(string filePath, string url, int timeoutMs, Dictionary<string, string> headers,
            Action<long, long, int> progress, long totalSize, long totalDoneBefore)
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            // The file stays open until the response arrives, because the content reads from it
            // while the request is sent.
            using var file = File.OpenRead(filePath);
            var content = new ProgressStreamContent(file, progress, totalSize, totalDoneBefore);
            // Sends a fixed Content-Length rather than chunked transfer encoding.
            content.Headers.ContentLength = file.Length;
            using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
            AddHeaders(request, headers);
            using var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Headers go on the request, not the content, and their format is not checked.
        /// TryAddWithoutValidation returns false for a name that belongs on content, such as
        /// Content-Type, and that header is then not sent.
        /// </summary>
        private static void AddHeaders(HttpRequestMessage request, Dictionary<string, string> headers)
        {
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        private static async Task Copy(Stream source, Stream destination, Action<long, long, int> progress, long totalSize, long totalDoneBefore)
        {
            var buffer = new byte[BUFFER_SIZE];
            long done = totalDoneBefore;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // Percent is of the whole transfer. With totalSize 200, totalDoneBefore 50 and 100
                // bytes read, done is 150 and percent 75. A totalSize of 0 reports 100 rather than
                // dividing by zero.
                progress?.Invoke(totalSize, done, totalSize > 0 ? (int)(done * 100 / totalSize) : 100);
            }
        }

        /// <summary>
        /// Request body that copies the stream through Copy, so upload progress is reported while
        /// HttpClient sends it.
        /// </summary>
        private class ProgressStreamContent : HttpContent
        {
            private readonly Stream _stream;
            private readonly Action<long, long, int> _progress;
            private readonly long _totalSize;
            private readonly long _totalDoneBefore;

            public ProgressStreamContent(Stream stream, Action<long, long, int> progress, long totalSize, long totalDoneBefore)
            {
                _stream = stream;
                _progress = progress;
                _totalSize = totalSize;
                _totalDoneBefore = totalDoneBefore;
            }

            protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context)
            {
                return Copy(_stream, stream, _progress, _totalSize, _totalDoneBefore);
            }

            protected override bool TryComputeLength(out long length)
            {
                // The whole stream length, matching the Content-Length set in Upload.
                length = _stream.Length;
                return true;
            }
        }
    }
}
