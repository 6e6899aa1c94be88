/*
 * Uploads a stream in fixed-size blocks, with up to four background workers sending blocks in
 * parallel, and then asks a REST service to assemble the blocks into one file. Upload works out
 * the block count and base64 block IDs, fetches upload credentials through BlockAPI, then reads
 * one block at a time from the shared stream and hands it to the first idle worker. Each worker
 * runs a nested REST_UploadBlock that PUTs its block asynchronously and reports overall progress
 * over IPC. The worker holding the final block posts the ordered ID list to the completion
 * endpoint. The manager holds the shared state: the stream, the current block index, the byte
 * counters and the disposed flag. Upload's wait loops poll that flag, while block workers watch
 * the cancellation that Dispose requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Net;
using RestSharp.Deserializers;
using RestSharp;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Threading;

namespace UploadTask
{
    /// <summary>
    /// Owns the stream passed to its constructor, which Dispose disposes, so callers must not reuse
    /// that stream after disposing the manager.
    /// </summary>
    public class REST_UploadManager : IDisposable
    {
        /// <summary>
        /// Stays null until Upload fetches it. UploadURL is the base of every block PUT, and
        /// UploadID is sent with the completion call.
        /// </summary>
        UploadBufferCredentials uploadBuffer = null;
        /// <summary>
        /// Supplies the token, user, device and build values for the credentials call, plus the
        /// path, hash and song ID for the completion call.
        /// </summary>
        UploadTaskInitData initData = null;
        /// <summary>
        /// Only the Upload loop reads from the stream. Workers use only its Length, for progress
        /// and for the final-block test.
        /// </summary>
        Stream _FileData;
        /// <summary>
        /// Block size in bytes, set once in the constructor. Every block except possibly the last
        /// has this length.
        /// </summary>
        public int _UploadBlockSize;
        /// <summary>
        /// Last whole-number percentage sent over IPC. Workers compare against it so that each new
        /// value goes out once.
        /// </summary>
        public int UploadPercentage = 0;

        /// <summary>
        /// Counts bytes written to request streams by all workers. It is incremented with
        /// Interlocked because several callbacks add to it at once.
        /// </summary>
        long _TotalBytesSent;
        /// <summary>
        /// Counts bytes consumed from the stream. Upload seeks to it before each read, and a worker
        /// compares it with Length to tell whether all blocks have been read.
        /// </summary>
        long _TotalBytesRead;
        /// <summary>
        /// Raised from the last block's worker after a successful completion call, or by Upload
        /// when a read returns zero bytes.
        /// </summary>
        public event EventHandler UploadCompleted;
        /// <summary>
        /// Raised from Upload or from any worker. Some paths pass ErrorEventArgs and one passes
        /// null, so handlers must accept both.
        /// </summary>
        public event System.IO.ErrorEventHandler UploadFailed;
        /// <summary>
        /// Raised with a null sender and null args, just before the completion call.
        /// </summary>
        public event EventHandler ProcessingUpload;
        /// <summary>
        /// Set by the last block's worker to the result of the completion call. It may be null or
        /// lack NewItem, and both of those cases raise UploadFailed.
        /// </summary>
        public WebUploadResponse webUploadResponse;
        /// <summary>
        /// Upload replaces all four workers with new instances. These initial ones let Dispose run
        /// before Upload without null checks failing.
        /// </summary>
        private BackgroundWorker _Uploader1 = new BackgroundWorker();
        private BackgroundWorker _Uploader2 = new BackgroundWorker();
        private BackgroundWorker _Uploader3 = new BackgroundWorker();
        private BackgroundWorker _Uploader4 = new BackgroundWorker();

        /// <summary>
        /// Holds base64 block IDs in block order, so index i is the ID of block i. The whole list
        /// is sent in this order on completion.
        /// </summary>
        List<string> _ListBlockIDs = new List<string>();
        /// <summary>
        /// Index of the block being dispatched, starting at -1. A REST_UploadBlock copies it in its
        /// constructor, so it must not advance between the increment and the worker's creation.
        /// </summary>
        int _CurrentBlockIndex = -1;
        /// <summary>
        /// Set by Dispose and polled by every wait loop in Upload, so an upload stops at its next
        /// check.
        /// </summary>
        bool _Disposed = false;
        /// <summary>
        /// Chooses the block size from the stream length, which the stream must report. The two
        /// conditions exclude each other, so at most one multiplier applies. For example, with a
        /// base of 262,144 bytes, a 40,000,000-byte stream gets 1,048,576-byte blocks, a
        /// 5,000,000-byte stream gets 524,288, and a 500,000-byte stream keeps 262,144.
        /// </summary>
        public REST_UploadManager(UploadTaskInitData initData, System.IO.Stream pFileData)
        {
            _FileData = pFileData;
            this.initData = initData;
            _UploadBlockSize = Configuration.CloudUploadBlockSize;

            // Lengths from 1,048,576 up to but not including 31,457,280 double the base size.
            if (pFileData.Length >= 1048576 && pFileData.Length < 31457280)
                _UploadBlockSize *= 2;
            // Lengths of 31,457,280 or more quadruple the base size.
            if (!(pFileData.Length < 31457280))
                _UploadBlockSize *= 4;
        }

        /// <summary>
        /// Sets the flag first so that Upload's loops exit. It then requests cancellation on each
        /// worker, which block uploaders see through CancellationPending, and finally disposes the
        /// stream. Workers call it too, to stop every other block after a failure. All exceptions
        /// are swallowed.
        /// </summary>
        public void Dispose()
        {
            _Disposed = true;
            try
            {
                if (_Uploader1 != null)
                {
                    lock (_Uploader1)
                        _Uploader1.CancelAsync();
                }
                if (_Uploader2 != null)
                {
                    lock (_Uploader2)
                        _Uploader2.CancelAsync();
                }
                if (_Uploader3 != null)
                {
                    lock (_Uploader3)
                        _Uploader3.CancelAsync();
                }
                if (_Uploader4 != null)
                {
                    lock (_Uploader4)
                        _Uploader4.CancelAsync();
                }
            }
            catch (Exception e)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {

                }
            }
            try
            {
                if (_FileData != null)
                    _FileData.Dispose();
            }
            catch
            { }
        }
        /// <summary>
        /// Runs synchronously on the caller's thread until the last block is dispatched, so
        /// completion is reported later from a worker thread. Any exception, including a third
        /// failed credentials call, raises UploadFailed. For an empty stream the block count is
        /// zero and the loop condition is false at once, so Upload fetches credentials and returns
        /// without raising any event.
        /// </summary>
        public void Upload()
        {
            try
            {
                _ListBlockIDs.Clear();
                _TotalBytesSent = 0;
                _CurrentBlockIndex = -1;

                int _BytesRead = -1;
                // Rounds up. For example, 2,500,000 bytes with 1,048,576-byte blocks gives 2 full
                // blocks plus a remainder, so 3 blocks.
                int totalNrBlocks = (int)(_FileData.Length / _UploadBlockSize);
                if (_FileData.Length % _UploadBlockSize != 0)
                    totalNrBlocks++;
                for (int i = 0; i < totalNrBlocks; i++)
                {
                    // The index is zero-padded to four digits and base64 encoded from UTF-8, so
                    // IDs below 10,000 all have the same length. For example, block 7 gives
                    // "0007", which encodes to "MDAwNw==".
                    string blockID = i.ToString("0000");
                    byte[] blockIDByte = System.Text.Encoding.UTF8.GetBytes(blockID);
                    string base64BlockID = System.Convert.ToBase64String(blockIDByte);
                    _ListBlockIDs.Add(base64BlockID);
                }

                //Try up to three times to get the upload buffer
                try
                {
                    uploadBuffer = BlockAPI.GetUploadBufferCredentials(initData.Token, initData.UserID, initData.DeviceID, initData.AppBuildVersion);
                }
                catch (Exception e)
                {
                    // After the first failure it waits one second before the second attempt, and
                    // after a second failure it waits three more seconds. An exception from the
                    // third attempt reaches the outer catch and UploadFailed.
                    System.Threading.Thread.Sleep(1000);
                    System.GC.Collect();
                    try
                    {
                        uploadBuffer = BlockAPI.GetUploadBufferCredentials(initData.Token, initData.UserID, initData.DeviceID, initData.AppBuildVersion);
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(3000);
                        uploadBuffer = BlockAPI.GetUploadBufferCredentials(initData.Token, initData.UserID, initData.DeviceID, initData.AppBuildVersion);
                    }
                }

                // All four workers share one DoWork handler. WorkerSupportsCancellation lets
                // Dispose's CancelAsync set CancellationPending, which block uploaders poll.
                _Uploader1 = new BackgroundWorker();
                _Uploader1.WorkerSupportsCancellation = true;
                _Uploader1.DoWork += UploadBlockThreadBase;

                _Uploader2 = new BackgroundWorker();
                _Uploader2.WorkerSupportsCancellation = true;
                _Uploader2.DoWork += UploadBlockThreadBase;

                _Uploader3 = new BackgroundWorker();
                _Uploader3.WorkerSupportsCancellation = true;
                _Uploader3.DoWork += UploadBlockThreadBase;

                _Uploader4 = new BackgroundWorker();
                _Uploader4.WorkerSupportsCancellation = true;
                _Uploader4.DoWork += UploadBlockThreadBase;

                // Each pass dispatches one block. The loop ends once the last index has been
                // dispatched, without waiting for that block's upload.
                while (!(_CurrentBlockIndex == _ListBlockIDs.Count - 1))
                {
                    if (_Disposed)
                        return;
                    _CurrentBlockIndex++;

                    // Before block 1 goes out, it waits until all four workers are idle. This
                    // makes block 0 finish alone before any parallel sending starts.
                    if (_CurrentBlockIndex == 1)
                    {
                        while (!(!_Uploader1.IsBusy && !_Uploader2.IsBusy && !_Uploader3.IsBusy) || _Uploader4.IsBusy)
                        {
                            if (_Disposed)
                                return;
                            System.Threading.Thread.Sleep(25);
                            if (_Disposed)
                                return;
                        }
                    }
                    // Waits for every worker to go idle before reading the final block. Then only
                    // the final block's worker can see the read count equal to the length and run
                    // the completion call.
                    if (_CurrentBlockIndex == _ListBlockIDs.Count - 1)
                    {
                        while (!(!_Uploader1.IsBusy && !_Uploader2.IsBusy && !_Uploader3.IsBusy) || _Uploader4.IsBusy)
                        {
                            if (_Disposed)
                                return;
                            System.Threading.Thread.Sleep(25);
                            if (_Disposed)
                                return;
                        }
                    }

                    // Seeking to the consumed count makes each read continue where the previous
                    // one ended.
                    _FileData.Position = _TotalBytesRead;
                    // A full block-size array is allocated even for a short final block. The
                    // returned count tells the worker how many of its bytes to send.
                    byte[] UploadBuffer = GetNextBlockFromFileData(_FileData, _UploadBlockSize, out _BytesRead);
                    _TotalBytesRead += _BytesRead;


                    //last element is 0, and finished uploading every block, so return and send finished to server
                    if (_BytesRead == 0)
                    {
                        // A zero-byte read means nothing was left to send, so success is reported
                        // here directly rather than by a worker.
                        System.GC.Collect();
                        if (UploadCompleted != null)
                        {
                            UploadCompleted(this, null);
                        }
                        break;
                    }


                    // Checks the workers in the fixed order 1 to 4 and starts the first idle one
                    // with a new uploader, the buffer and the byte count. When all are busy it
                    // sleeps 84 ms and checks again.
                    bool uploaderFound = false;
                    while (!uploaderFound)
                    {
                        if (_Disposed)
                            return;
                        if (!_Uploader1.IsBusy)
                        {
                            // The constructor copies _CurrentBlockIndex here on the Upload thread,
                            // tying this buffer to its block ID.
                            REST_UploadBlock thisUploader = new REST_UploadBlock(this);
                            var t = new Tuples.Tuple<REST_UploadBlock, byte[], int>(thisUploader, UploadBuffer, _BytesRead);
                            _Uploader1.RunWorkerAsync(t);
                            uploaderFound = true;
                            break;
                        }
                        if (!_Uploader2.IsBusy)
                        {
                            REST_UploadBlock thisUploader = new REST_UploadBlock(this);
                            var t = new Tuples.Tuple<REST_UploadBlock, byte[], int>(thisUploader, UploadBuffer, _BytesRead);
                            _Uploader2.RunWorkerAsync(t);
                            uploaderFound = true;
                            break;
                        }
                        if (!_Uploader3.IsBusy)
                        {
                            REST_UploadBlock thisUploader = new REST_UploadBlock(this);
                            var t = new Tuples.Tuple<REST_UploadBlock, byte[], int>(thisUploader, UploadBuffer, _BytesRead);
                            _Uploader3.RunWorkerAsync(t);
                            uploaderFound = true;
                            break;
                        }
                        if (!_Uploader4.IsBusy)
                        {
                            REST_UploadBlock thisUploader = new REST_UploadBlock(this);
                            var t = new Tuples.Tuple<REST_UploadBlock, byte[], int>(thisUploader, UploadBuffer, _BytesRead);
                            _Uploader4.RunWorkerAsync(t);
                            uploaderFound = true;
                            break;
                        }
                        System.Threading.Thread.Sleep(84);
                        if (_Disposed)
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                }
                if (UploadFailed != null)
                    UploadFailed(this, new ErrorEventArgs(ex));
            }
        }


        /// <summary>
        /// Runs on a worker thread and blocks inside UploadBlock until the block finishes or
        /// cancellation is requested. It then disposes the uploader, which aborts its request and
        /// disposes this BackgroundWorker.
        /// </summary>
        private void UploadBlockThreadBase(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            if (bw != null)
            {
                var t = e.Argument as Tuples.Tuple<REST_UploadBlock, byte[], int>;
                t.Item1.UploadBlock(t.Item2, t.Item3, bw);
                t.Item2 = null;
                t.Item1.Dispose();
                System.GC.Collect();
            }
        }



        /// <summary>
        /// Puts the seven-dash separator after every ID, including the last. The join in
        /// UploadBufferFileComplete leaves out the trailing separator.
        /// </summary>
        private string GetFlatListBlockIds()
        {
            string tempCBlockIDStr = string.Empty;
            for (int i = 0; i < _ListBlockIDs.Count; i++)
            {
                tempCBlockIDStr += _ListBlockIDs[i] + "-------";
            }
            return tempCBlockIDStr;
        }

        /// <summary>
        /// Reads up to blockSize bytes from the current position and returns the whole array.
        /// nrOfBytesRead is 0 at the end of the stream.
        /// </summary>
        private byte[] GetNextBlockFromFileData(Stream file, int blockSize, out int nrOfBytesRead)
        {
            byte[] wrapper = new byte[blockSize];
            nrOfBytesRead = file.Read(wrapper, 0, blockSize);
            return wrapper;
        }

        /// <summary>
        /// One instance per block. It keeps its block index, buffer and byte count, so a retry can
        /// resend exactly the same block.
        /// </summary>
        class REST_UploadBlock : IDisposable
        {
            REST_UploadManager _uploadManager;
            HttpWebRequest lWebRequest;
            private BackgroundWorker _Worker;

            int LocalCurrentBlock;
            byte[] lUploadBuffer;
            int lBytesReadCurrentBlock;

            /// <summary>
            /// Set in the response callback's finally block or by Dispose. It releases the polling
            /// loop in UploadBlock.
            /// </summary>
            bool UploadBlockCompleted = false;
            /// <summary>
            /// Limits resending to one attempt per block.
            /// </summary>
            bool RetriedOnce = false;

            public REST_UploadBlock(REST_UploadManager uploadManager)
            {
                _uploadManager = uploadManager;
                LocalCurrentBlock = uploadManager._CurrentBlockIndex;
            }

            /// <summary>
            /// The URL appends comp=block and this block's ID with "&amp;", so UploadURL must
            /// already carry a query string. ContentLength is the real byte count, and with write
            /// buffering off the body streams out as it is written. A retry calls this again from
            /// the response callback thread.
            /// </summary>
            public void UploadBlock(byte[] toUploadBuffer, int bytesReadPerBlock, BackgroundWorker pSender)
            {
                _Worker = pSender;
                lUploadBuffer = toUploadBuffer;
                lBytesReadCurrentBlock = bytesReadPerBlock;

                try
                {
                    string url = string.Format("{0}&comp=block&blockid={1}", _uploadManager.uploadBuffer.UploadURL, _uploadManager._ListBlockIDs[LocalCurrentBlock]);
                    lWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    lWebRequest.Method = "PUT";
                    lWebRequest.AllowWriteStreamBuffering = false;
                    lWebRequest.ContentLength = lBytesReadCurrentBlock;
                    lWebRequest.KeepAlive = true;
                    lWebRequest.Timeout = 30000;
                    // Returns at once; writing and reading the response happen in callbacks on
                    // other threads.
                    lWebRequest.BeginGetRequestStream(new AsyncCallback(WriteToStreamCallback), lWebRequest);
                    // Polls every 83 ms. It returns early on cancellation so the DoWork handler
                    // can dispose this uploader and abort its request.
                    while (!UploadBlockCompleted)
                    {
                        if (_Worker == null || _Worker.CancellationPending)
                            return;
                        System.Threading.Thread.Sleep(83);
                    }
                }
                catch (Exception ex)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                    }
                    if (_uploadManager.UploadFailed != null)
                        _uploadManager.UploadFailed(this, new ErrorEventArgs(ex));
                    // A failure to start the request stops the whole upload by disposing the
                    // manager.
                    _uploadManager.Dispose();
                }
            }

            /// <summary>
            /// Writes the block in chunks of at most 10,000 bytes, flushing each one. For example,
            /// 1,048,576 bytes go out as 104 chunks of 10,000 followed by one of 8,576.
            /// Cancellation is checked before and after every chunk.
            /// </summary>
            private void WriteToStreamCallback(IAsyncResult asynchronousResult)
            {
                HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                try
                {
                    // End the operation
                    Stream postStream = webRequest.EndGetRequestStream(asynchronousResult);

                    //send in pieces
                    int TotalBytesWritten = 0;
                    while (TotalBytesWritten < lBytesReadCurrentBlock)
                    {
                        if (_Worker == null || _Worker.CancellationPending)
                            return;
                        int NextBytesToWrite = (lBytesReadCurrentBlock - TotalBytesWritten > 10000) ? 10000 : (lBytesReadCurrentBlock - TotalBytesWritten);
                        postStream.Write(lUploadBuffer, TotalBytesWritten, NextBytesToWrite);
                        postStream.Flush();
                        TotalBytesWritten += NextBytesToWrite;

                        // _TotalBytesSent is shared by all four workers and updated atomically.
                        // Percentage is bytes sent times 100, divided by the file length.
                        // For example, 5,242,880 of 10,485,760 gives 50. A message is sent only
                        // when the whole-number value changes.
                        Interlocked.Add(ref _uploadManager._TotalBytesSent, NextBytesToWrite);
                        int tempPercentage = System.Convert.ToInt32((_uploadManager._TotalBytesSent * 100) / _uploadManager._FileData.Length);
                        if (_uploadManager.UploadPercentage != tempPercentage)
                        {
                            // The message is UTF-8 text of the form "percentage:N".
                            Program.uploadSongIPCSender.SendMessage(Encoding.UTF8.GetBytes(string.Format("percentage:{0}", tempPercentage)));
                            _uploadManager.UploadPercentage = tempPercentage;
                        }
                        if (_Worker == null || _Worker.CancellationPending)
                            return;
                    }
                    // Close the stream
                    postStream.Close();
                }
                catch (Exception ex)
                {
                    // A write failure reports the error and disposes the manager. It does not go
                    // through the single retry in ReadHttpResponseCallback.
                    if (System.Diagnostics.Debugger.IsAttached)
                    {

                    }
                    try
                    {
                        _uploadManager.UploadFailed(this, new ErrorEventArgs(ex));
                        _uploadManager.Dispose();
                    }
                    catch { }
                    return;
                }

                // The buffer is kept until Dispose, so a retry from ReadHttpResponseCallback
                // sends the block again.
                System.GC.Collect();

                // The response is requested only after the body has been written and the stream
                // closed.
                webRequest.BeginGetResponse(new AsyncCallback(ReadHttpResponseCallback), webRequest);
            }


            /// <summary>
            /// Its finally block always sets UploadBlockCompleted, which releases the polling loop.
            /// A status other than 200 or 201 becomes an exception whose message is the status
            /// name. Blocks other than the final one only close their response. The final block
            /// fires ProcessingUpload, calls the completion endpoint, and raises UploadCompleted or
            /// UploadFailed.
            /// </summary>
            private void ReadHttpResponseCallback(IAsyncResult asynchronousResult)
            {
                try
                {
                    try
                    {
                        if (_Worker == null || _Worker.CancellationPending)
                        {
                            UploadBlockCompleted = true;
                            return;
                        }
                        HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                        HttpWebResponse response = (HttpWebResponse)webRequest.EndGetResponse(asynchronousResult);

                        // Covers status codes that EndGetResponse returns without throwing.
                        if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created)
                        {
                            if (System.Diagnostics.Debugger.IsAttached)
                            {

                            }
                            HttpStatusCode statusCode = response.StatusCode;
                            response.Close();
                            throw new Exception(statusCode.ToString());
                        }

                        //if more blocks not yet sent, return and continue with next block
                        if (_uploadManager._TotalBytesRead < _uploadManager._FileData.Length)
                        {
                            response.Close();
                            webRequest = null;
                            return;
                        }
                        else
                        {
                            response.Close();
                            if (_Worker == null || _Worker.CancellationPending)
                                return;

                            // Also requires this instance to hold the last index, so only the
                            // final block's worker runs the completion call.
                            if (LocalCurrentBlock == _uploadManager._ListBlockIDs.Count - 1)
                            {
                                if (_uploadManager.ProcessingUpload != null)
                                    _uploadManager.ProcessingUpload(null, null);
                                System.Diagnostics.Debug.WriteLine(string.Format("Processing {0}", _uploadManager.initData.FilePath));
                                //This will throw exceptions
                                try
                                {
                                    // Only the file name is escaped here. Success requires a
                                    // response object that carries NewItem.
                                    _uploadManager.webUploadResponse = UploadBufferFileComplete(_uploadManager.initData.Token, _uploadManager.initData.UserID, _uploadManager.initData.DeviceID, Uri.EscapeDataString(Path.GetFileName(_uploadManager.initData.FilePath)), _uploadManager.initData.SongHash, _uploadManager.uploadBuffer.UploadID, _uploadManager.initData.SongID, _uploadManager._ListBlockIDs);
                                    if (_uploadManager.webUploadResponse != null && _uploadManager.webUploadResponse.NewItem != null)
                                    {
                                        if (_uploadManager.UploadCompleted != null)
                                        {
                                            _uploadManager.UploadCompleted(this, null);
                                        }
                                    }
                                    else
                                    {
                                        // UploadFailed is raised with null event args in this
                                        // case.
                                        if (_uploadManager.UploadFailed != null)
                                            _uploadManager.UploadFailed(this, null);
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (System.Diagnostics.Debugger.IsAttached)
                                    {
                                    }
                                    if (_uploadManager.UploadFailed != null)
                                        _uploadManager.UploadFailed(this, new ErrorEventArgs(e));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (System.Diagnostics.Debugger.IsAttached)
                        {

                        }
                        // The first failure of this block is retried unless the message is one of
                        // the three listed names. The retry resends the same buffer by calling
                        // UploadBlock again on this callback thread, which waits for the resent
                        // request. The worker's outer poll keeps waiting, because the flag is set
                        // only after that nested call returns. A second failure, or an excluded
                        // message, reports the error and disposes the manager.
                        if (!RetriedOnce)
                            if (ex.Message != "OutOfSpace" &&
                                ex.Message != "FormatNotSupported" &&
                                ex.Message != "IO"
                                )
                            {
                                RetriedOnce = true;
                                UploadBlock(lUploadBuffer, lBytesReadCurrentBlock, _Worker);
                                return;
                            }
                        if (_uploadManager.UploadFailed != null)
                            _uploadManager.UploadFailed(this, new ErrorEventArgs(ex));
                        _uploadManager.Dispose();
                    }
                }
                finally
                {
                    UploadBlockCompleted = true;
                }
            }

            /// <summary>
            /// Each step has its own try, so a failure in one does not skip the rest. Setting
            /// _Worker to null makes any later callback stop at its null check. Setting the flag
            /// releases a polling loop still running in UploadBlock.
            /// </summary>
            public void Dispose()
            {
                if (lWebRequest != null)
                {
                    try
                    {
                        lWebRequest.Abort();
                    }
                    catch { }
                }
                try
                {
                    _Worker.Dispose();
                    _Worker = null;
                }
                catch { }
                try
                {
                    lUploadBuffer = null;
                    System.GC.Collect();
                }
                catch { }
                UploadBlockCompleted = true;
            }


            /// <summary>
            /// Joins the IDs into one UTF-8 body and POSTs it with a 300-second timeout. If that
            /// fails, it first asks the same request for a response again, then tries a fresh POST.
            /// If neither returns 200, it sleeps 2 seconds and calls itself with Retry plus one.
            /// That allows six rounds at most, after which it throws "error_internet".
            /// </summary>
            public static WebUploadResponse UploadBufferFileComplete(string AuthToken, string UserID, string DeviceID, string FilenameWithExtension, string PreSongHash, string UploadID, string SongID, List<string> ChunkIDs, int Retry = 0)
            {
                //Convert List chunkIDs to single line string to be posted on the server
                string tempCBlockIDStr = string.Empty;
                // For example, the IDs a, b and c become "a-------b-------c".
                for (int i = 0; i < ChunkIDs.Count; i++)
                {
                    tempCBlockIDStr += ChunkIDs[i];
                    if (i < ChunkIDs.Count - 1)
                        tempCBlockIDStr += "-------";
                }

                byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(tempCBlockIDStr);

                string partialPath = string.Format("account/{0}/uploadbufferfilecomplete?auth_token={1}&device_id={2}&filenamewithextension={3}&songhash={4}&uploadid={5}&songid={6}",
                                            UserID, AuthToken, DeviceID, FilenameWithExtension, PreSongHash, UploadID, SongID);
                string path = Configuration.RESTService_BlockService + partialPath;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path);

                System.Diagnostics.Debug.WriteLine(string.Format("UploadComplete {0} - {1}", PreSongHash, FilenameWithExtension));

                request.Method = "POST";
                request.Timeout = 300000;

                Stream postStream = null;
                HttpWebResponse response = null;
                try
                {
                    postStream = request.GetRequestStream();
                    postStream.Write(postBytes, 0, postBytes.Length);
                    postStream.Close();
                    response = request.GetResponse() as HttpWebResponse;
                }
                catch
                {
                    // The first fallback asks the same request for its response again without
                    // resending the body.
                    bool success = false;
                    try
                    {
                        response = request.GetResponse() as HttpWebResponse;
                        if (response != null)
                            if (response.StatusCode == HttpStatusCode.OK)
                                success = true;
                    }
                    catch { }
                    if (!success)
                    {
                        try
                        {
                            path = Configuration.RESTService_BlockService + partialPath;
                            request = (HttpWebRequest)WebRequest.Create(path);
                            request.Method = "POST";
                            request.Timeout = 300000;
                            postStream = request.GetRequestStream();
                            postStream.Write(postBytes, 0, postBytes.Length);
                            postStream.Close();
                            response = request.GetResponse() as HttpWebResponse;
                            if (response != null)
                                if (response.StatusCode == HttpStatusCode.OK)
                                    success = true;
                        }
                        catch { }
                    }

                    if (!success)
                    {
                        if (Retry < 5)
                        {
                            Thread.Sleep(2000);
                            return UploadBufferFileComplete(AuthToken, UserID, DeviceID, FilenameWithExtension, PreSongHash, UploadID, SongID, ChunkIDs, ++Retry);
                        }
                        if (response != null)
                        {
                            response.Close();
                            response = null;
                        }
                        request = null;
                        postBytes = null;
                        System.GC.Collect();
                        throw new Exception("error_internet");
                    }
                }

                // Covers a request that completed but returned no response, or a status other than
                // 200. This path counts only 200 as success.
                if (response == null || response.StatusCode != HttpStatusCode.OK)
                {
                    bool success = false;
                    try
                    {
                        response = request.GetResponse() as HttpWebResponse;
                        if (response != null)
                            if (response.StatusCode == HttpStatusCode.OK)
                                success = true;
                    }
                    catch { }
                    if (!success)
                    {
                        try
                        {
                            path = Configuration.RESTService_BlockService + partialPath;
                            request = (HttpWebRequest)WebRequest.Create(path);
                            // The fresh request on this path uses GET with no body, unlike the
                            // POST fallback in the catch above.
                            request.Method = "GET";
                            request.Timeout = 300000;
                            response = request.GetResponse() as HttpWebResponse;
                            if (response != null)
                                if (response.StatusCode == HttpStatusCode.OK)
                                    success = true;
                        }
                        catch { }
                    }
                    if (!success)
                    {
                        if (Retry < 5)
                        {
                            Thread.Sleep(2000);
                            return UploadBufferFileComplete(AuthToken, UserID, DeviceID, FilenameWithExtension, PreSongHash, UploadID, SongID, ChunkIDs, ++Retry);
                        }
                        if (response != null)
                        {
                            response.Close();
                        }
                        if (request != null)
                        {
                            request = null;
                        }
                        postBytes = null;
                        System.GC.Collect();
                        throw new Exception("error_internet");
                    }
                }

                WebUploadResponse returnResults = null;
                Encoding enc = Encoding.GetEncoding("utf-8");
                // Reads the body as UTF-8 JSON into WebUploadResponse. The caller treats a null
                // result as failure.
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), enc))
                using (Newtonsoft.Json.JsonReader r = new JsonTextReader(reader))
                {
                    var s = new JsonSerializer();
                    returnResults = s.Deserialize<WebUploadResponse>(r);
                }

                if (response != null)
                {
                    response.Close();
                    response = null;
                }
                if (request != null)
                {
                    request = null;
                }
                postBytes = null;
                System.GC.Collect();
                return returnResults;

            }
        }
    }
}
