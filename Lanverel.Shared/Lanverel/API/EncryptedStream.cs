/*
 * Wraps a byte stream so that every Write becomes one frame: a 4-byte length from BitConverter,
 * then the AES ciphertext of exactly that call's bytes. Read pulls in one frame at a time,
 * decrypts it whole, and hands its plaintext out over as many Read calls as the caller needs.
 * Before any framed traffic, NegotiateAsServer and NegotiateAsClient run over the same raw stream.
 * The server sends a length-prefixed blob holding a new key and IV, the client echoes it back
 * unchanged and builds its AES object from it, and the server checks the echo byte for byte. The
 * Begin/End methods run the blocking Read and Write inside started tasks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Lanverel.API
{

    /// <summary>
    /// Not seekable. Read may return fewer bytes than asked, because one call never crosses a frame
    /// boundary.
    /// </summary>
    public class EncryptedStream : Stream
    {
        /// <summary>
        /// Raw transport for both the negotiation bytes and the frames. It is closed on dispose
        /// unless LeaveInnerStreamOpen is set.
        /// </summary>
        private Stream InnerStream;
        /// <summary>
        /// One decryptor instance serves every frame read; each Write instead makes its own
        /// encryptor from AES.
        /// </summary>
        private ICryptoTransform Decryptor;
        /// <summary>
        /// Owned by this stream: it holds the key and IV for both directions and is disposed in
        /// Dispose.
        /// </summary>
        private AesManaged AES;
        /// <summary>
        /// volatile so that a Dispose on one thread is seen by a Read or Write running inside a
        /// task on another.
        /// </summary>
        private volatile bool Closed;
        private bool LeaveInnerStreamOpen;
        /// <summary>
        /// Plaintext of the last decrypted frame, null before the first Read. An empty array means
        /// the inner stream ended cleanly between frames.
        /// </summary>
        private byte[] CurrentBlock;
        /// <summary>
        /// Index of the next unread byte in CurrentBlock. Once it equals the block length, the next
        /// Read fetches a new frame.
        /// </summary>
        private int CurrentPos;

        /// <summary>
        /// Takes ownership of aes and decryptor. Both factories pass a decryptor made from the same
        /// aes and false for leaveInnerStreamOpen.
        /// </summary>
        public EncryptedStream(Stream innerStream, AesManaged aes, ICryptoTransform decryptor, bool leaveInnerStreamOpen)
        {
            InnerStream = innerStream;
            AES = aes;  // released with the stream
            Decryptor = decryptor;
            Closed = false;
            LeaveInnerStreamOpen = leaveInnerStreamOpen;
        }

        /// <summary>
        /// Marks the stream closed first, so CanRead and CanWrite turn false. After this, Read
        /// throws InvalidOperationException from its CanRead check, and Write raises
        /// ObjectDisposedException wrapped in IOException.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Closed = true;

            AES.Dispose();
            Decryptor.Dispose();
            if (!LeaveInnerStreamOpen)
            {
                InnerStream.Close();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => InnerStream.CanRead && !Closed;
        public override bool CanSeek => false;
        public override bool CanWrite => InnerStream.CanWrite && !Closed;
        /// <summary>
        /// The timeout members pass straight through to the inner stream and throw
        /// InvalidOperationException when it cannot time out.
        /// </summary>
        public override bool CanTimeout => InnerStream.CanTimeout;
        public override int ReadTimeout
        {
            get
            {
                if (!CanTimeout) throw new InvalidOperationException();
                return InnerStream.ReadTimeout;
            }
            set
            {
                if (!CanTimeout) throw new InvalidOperationException();
                InnerStream.ReadTimeout = value;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                if (!CanTimeout) throw new InvalidOperationException();
                return InnerStream.WriteTimeout;
            }
            set
            {
                if (!CanTimeout) throw new InvalidOperationException();
                InnerStream.WriteTimeout = value;
            }
        }

        /// <summary>
        /// Nothing is buffered here, since each Write has already handed its whole frame to the
        /// inner stream. This call does not flush the inner stream.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// Returns bytes from the current frame only, so a caller wanting N bytes must loop.
        /// Example: a 100-byte frame read with count 64 yields 64, then 36, and only the third call
        /// reads the next frame. Read returns 0 once the inner stream ends between frames.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!CanRead)
            {
                throw new InvalidOperationException("Stream is not readable");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (offset < 0 || offset > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count < 0 || count > buffer.Length - offset)
            {
                throw new ArgumentOutOfRangeException("size");
            }

            try
            {
                // A new frame is fetched only when none is held or the current one is used up. At
                // that point even a call with count 0 blocks on the inner stream.
                if (CurrentBlock == null || CurrentPos == CurrentBlock.Length)
                {
                    CurrentBlock = ReadNextBlock();
                    CurrentPos = 0;
                }

                // Clamps the size to what remains of the frame: with CurrentPos 64 in a 100-byte
                // frame and count 64, CurrentReadSize becomes 36.
                int CurrentReadSize = count;
                if ((CurrentPos + count) > CurrentBlock.Length)
                {
                    CurrentReadSize = CurrentBlock.Length - CurrentPos;
                }
                Array.Copy(CurrentBlock, CurrentPos, buffer, offset, CurrentReadSize);
                CurrentPos += CurrentReadSize;

                return CurrentReadSize;
            }
            catch (Exception e)
            {
                // Any other failure, including ObjectDisposedException and truncated frames from
                // ReadNextBlock, surfaces as IOException with the cause as its inner exception.
                if (e is System.Threading.ThreadAbortException || e is StackOverflowException || e is OutOfMemoryException)
                {
                    throw;
                }

                throw new IOException("IOException in EncryptedStream.Read", e);
            }
        }

        /// <summary>
        /// Reads one frame and returns its plaintext. Both loops keep calling Read because the
        /// inner stream may deliver fewer bytes than requested.
        /// </summary>
        private byte[] ReadNextBlock()
        {

            if (Closed)
            {
                throw new ObjectDisposedException("EncryptedStream");
            }

            if (!CanRead)
            {
                throw new NotSupportedException();
            }

            byte[] rawBytes = new byte[4];
            int readPos = 0;
            int leftReadSize = 4;
            while (leftReadSize > 0)
            {
                int readSize = InnerStream.Read(rawBytes, readPos, leftReadSize); ;
                // A zero-byte read means the inner stream has ended. If part of the header has
                // already arrived, the frame is truncated and the method throws.
                if (readSize == 0)
                {
                    if (readPos == 0)
                    {
                        return new byte[0];     // the peer closed after its last block: end of stream
                    }
                    throw new Exception();
                }

                readPos += readSize;
                leftReadSize -= readSize;
            }
            // The length uses BitConverter's machine byte order, the same call Write used to
            // produce it. A negative value makes the allocation below throw.
            int inputLength = BitConverter.ToInt32(rawBytes, 0);

            using (MemoryStream ms = new MemoryStream())
            {
                byte[] input = new byte[inputLength];

                readPos = 0;
                leftReadSize = inputLength;
                while (leftReadSize > 0)
                {
                    int readSize = InnerStream.Read(input, readPos, leftReadSize); ;
                    if (readSize == 0)
                    {
                        // The stream ended inside the ciphertext body, so the frame is incomplete.
                        throw new Exception();
                    }

                    readPos += readSize;
                    leftReadSize -= readSize;
                }
                // The whole ciphertext is buffered and rewound, so the CryptoStream decrypts it
                // from the start as one unit, just as Write encrypted it.
                ms.Write(input, 0, inputLength);
                ms.Seek(0, SeekOrigin.Begin);

                using (CryptoStream csDecrypt = new CryptoStream(ms, Decryptor, CryptoStreamMode.Read))
                {
                    // Twice the ciphertext length is enough room, since padded decryption never
                    // yields more bytes than its input. A frame that decrypts to zero bytes throws
                    // instead of returning an empty block.
                    byte[] blockPlaintext = new byte[inputLength * 2];

                    int ReadBytes = csDecrypt.Read(blockPlaintext, 0, blockPlaintext.Length);
                    if (ReadBytes == 0)
                    {
                        throw new Exception();
                    }

                    byte[] output = new byte[ReadBytes];
                    Array.Copy(blockPlaintext, output, ReadBytes);

                    return output;
                }
            }
        }

        /// <summary>
        /// Encrypts exactly count bytes from offset as one frame, using a fresh encryptor from AES,
        /// so every frame starts from the same key and IV and can be decrypted alone. Example: 20
        /// bytes under AES's default PKCS7 padding give 32 bytes of ciphertext, written as a 4-byte
        /// prefix holding 32 and then the 32 bytes. Every exception, argument errors included, is
        /// rethrown as IOException.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                if (buffer == null)
                {
                    throw new ArgumentNullException();
                }
                if (offset < 0 || count < 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                if (Closed)
                {
                    throw new ObjectDisposedException("EncryptedStream");
                }
                if (!CanWrite)
                {
                    throw new NotSupportedException();
                }

                using (ICryptoTransform encryptor = AES.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream())
                {
                    // Disposing the CryptoStream writes the final padded block into ms. That is
                    // why ToArray runs only after this using ends.
                    using (CryptoStream csEncrypt = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(buffer, offset, count);
                    }

                    byte[] buf = ms.ToArray();
                    // The length goes first so that ReadNextBlock can size its buffer before
                    // reading the body.
                    InnerStream.Write(BitConverter.GetBytes(buf.Length), 0, 4);
                    InnerStream.Write(buf, 0, buf.Length);
                }
            }
            catch (Exception e)
            {
                throw new IOException("Exception at EncryptedStream.Write, look at innerException", e);
            }
        }

        /// <summary>
        /// Runs the blocking Read inside a task that is already started when it is returned.
        /// </summary>
        public Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            var task = new Task<int>(() =>
            {
                return Read(buffer, offset, count);
            });

            task.Start();

            return task;
        }

        /// <summary>
        /// Exposes ReadAsync through the Begin/End pattern by way of AsApm.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return AsApm(ReadAsync(buffer, offset, count), callback, state);
        }

        /// <summary>
        /// The IAsyncResult must be the Task&lt;int&gt; returned by BeginRead. Result blocks until
        /// it completes and throws AggregateException if Read failed.
        /// </summary>
        public override int EndRead(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).Result;
        }

        /// <summary>
        /// Write has no result, so the task returns 0 only to fit the Task&lt;int&gt; shape that
        /// AsApm and EndWrite expect.
        /// </summary>
        public Task<int> WriteAsync(byte[] buffer, int offset, int count)
        {
            var task = new Task<int>(() =>
            {
                Write(buffer, offset, count);
                return 0;
            });

            task.Start();

            return task;
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return AsApm(WriteAsync(buffer, offset, count), callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            // Discards the placeholder 0, but still blocks until the write finishes and surfaces
            // any failure as AggregateException.
            _ = ((Task<int>)asyncResult).Result;
        }

        /// <summary>
        /// Builds the IAsyncResult as a new task whose AsyncState is state. It copies the worker
        /// task's outcome into that task, then calls callback with it, so the callback receives a
        /// completed result it can pass to EndRead or EndWrite.
        /// </summary>
        private static IAsyncResult AsApm<T>(Task<T> task, AsyncCallback callback, object state)
        {
            if (task == null)
                throw new ArgumentNullException("task");

            var tcs = new TaskCompletionSource<T>(state);
            task.ContinueWith(t =>
            {
                // Passing InnerExceptions keeps the original exceptions instead of nesting the
                // AggregateException once more.
                if (t.IsFaulted)
                    tcs.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled)
                    tcs.TrySetCanceled();
                else
                    tcs.TrySetResult(t.Result);

                if (callback != null)
                    callback(tcs.Task);
            }, TaskScheduler.Default);
            return tcs.Task;
        }

        /// <summary>
        /// Server half of the handshake: sends a new key and IV, reads the client's echo, and
        /// accepts only if the echoed key and IV equal its own. Returns null on any failure,
        /// including a mismatch or an early end of stream. The returned stream owns aes and closes
        /// innerStream on dispose.
        /// </summary>
        public static EncryptedStream NegotiateAsServer(Stream innerStream)
        {
            try
            {
                AesManaged aes = new AesManaged();
                byte[] rawBytes = ToByte(aes);
                int length = rawBytes.Length;

                innerStream.Write(BitConverter.GetBytes(length), 0, 4);
                innerStream.Write(rawBytes, 0, length);

                // The echo should be length bytes long; the buffer is twice that size.
                byte[] input = new byte[length * 2];
                int readPos = 0;
                int leftReadSize = 4;
                while (leftReadSize > 0)
                {
                    int readSize = innerStream.Read(input, readPos, leftReadSize); ;
                    if (readSize == 0)
                    {
                        throw new Exception();
                    }

                    readPos += readSize;
                    leftReadSize -= readSize;
                }
                // The 4-byte prefix was read into the start of input, and the body now overwrites
                // it from position 0.
                leftReadSize = BitConverter.ToInt32(input, 0);

                readPos = 0;
                while (leftReadSize > 0)
                {
                    int readSize = innerStream.Read(input, readPos, leftReadSize); ;
                    if (readSize == 0)
                    {
                        throw new Exception();
                    }

                    readPos += readSize;
                    leftReadSize -= readSize;
                }

                // FromByte returns null unless the type name matches. The cast then yields null,
                // the IV access below throws, and the method returns null.
                AesManaged aesClientNegotiated = (AesManaged)FromByte(input);

                if (aesClientNegotiated.IV.Length != aes.IV.Length ||
                aesClientNegotiated.Key.Length != aes.Key.Length)
                {
                    throw new Exception();
                }
                // Any differing byte in IV or Key aborts the handshake; only an exact echo
                // produces a stream.
                for (int i = 0; i < aesClientNegotiated.IV.Length; i++)
                {
                    if (aesClientNegotiated.IV[i] != aes.IV[i])
                    {
                        throw new Exception();
                    }
                }
                for (int i = 0; i < aesClientNegotiated.Key.Length; i++)
                {
                    if (aesClientNegotiated.Key[i] != aes.Key[i])
                    {
                        throw new Exception();
                    }
                }
                aesClientNegotiated.Dispose();
                return new EncryptedStream(innerStream, aes, aes.CreateDecryptor(), false);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Client half of the handshake: reads the server's length-prefixed blob, writes it back
        /// unchanged, and only then builds its AES object from it. Returns null on any failure.
        /// </summary>
        public static EncryptedStream NegotiateAsClient(Stream innerStream)
        {
            try
            {
                byte[] length = new byte[4];
                int readPos = 0;
                int leftReadSize = 4;
                while (leftReadSize > 0)
                {
                    int readSize = innerStream.Read(length, readPos, leftReadSize); ;
                    if (readSize == 0)
                    {
                        throw new Exception();
                    }

                    readPos += readSize;
                    leftReadSize -= readSize;
                }
                int inputLength = BitConverter.ToInt32(length, 0);

                byte[] input = new byte[inputLength];
                leftReadSize = inputLength;
                readPos = 0;
                while (leftReadSize > 0)
                {
                    int readSize = innerStream.Read(input, readPos, leftReadSize); ;
                    if (readSize == 0)
                    {
                        throw new Exception();
                    }

                    readPos += readSize;
                    leftReadSize -= readSize;
                }

                // The echo is sent before parsing, so the server receives its reply even if
                // FromByte fails on this side.
                innerStream.Write(BitConverter.GetBytes(inputLength), 0, 4);
                innerStream.Write(input, 0, input.Length);

                // A blob naming another type gives null here, CreateDecryptor then throws, and the
                // method returns null.
                AesManaged aes = (AesManaged)FromByte(input);
                return new EncryptedStream(innerStream, aes, aes.CreateDecryptor(), false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Seek, SetLength, Length and Position all throw, matching CanSeek being false.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Layout: 4-byte name length, ASCII type name, 4-byte key length, key, 4-byte IV length,
        /// IV. With a 32-byte key and 16-byte IV, the 10-character name gives 4+10+4+32+4+16 = 70
        /// bytes.
        /// </summary>
        private static byte[] ToByte(AesManaged Aes)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(BitConverter.GetBytes(typeof(AesManaged).Name.Length), 0, 4);
                ms.Write(System.Text.Encoding.ASCII.GetBytes(typeof(AesManaged).Name), 0, typeof(AesManaged).Name.Length);

                ms.Write(BitConverter.GetBytes(Aes.Key.Length), 0, 4);
                ms.Write(Aes.Key, 0, Aes.Key.Length);

                ms.Write(BitConverter.GetBytes(Aes.IV.Length), 0, 4);
                ms.Write(Aes.IV, 0, Aes.IV.Length);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reverses ToByte, reading the fields in the same order, and returns null for any other
        /// type name. The AesManaged setters reject key or IV sizes that AES does not allow, and
        /// short input makes BitConverter or Array.Copy throw. The negotiators turn both kinds of
        /// failure into null.
        /// </summary>
        private static object FromByte(byte[] rawBytes)
        {
            int readPos = 0;

            int length = BitConverter.ToInt32(rawBytes, readPos);
            readPos += 4;

            string ClassName = System.Text.Encoding.ASCII.GetString(rawBytes, readPos, length);
            readPos += length;

            if (ClassName == typeof(AesManaged).Name)
            {
                length = BitConverter.ToInt32(rawBytes, readPos);
                readPos += 4;

                byte[] Key = new byte[length];
                Array.Copy(rawBytes, readPos, Key, 0, length);
                readPos += length;


                length = BitConverter.ToInt32(rawBytes, readPos);
                readPos += 4;

                byte[] IV = new byte[length];
                Array.Copy(rawBytes, readPos, IV, 0, length);
                readPos += length;

                return new AesManaged()
                {
                    Key = Key,
                    IV = IV
                };
            }

            return null;
        }
    }
}
