using System;
using System.IO;
using System.Threading;

/// <summary>
/// Ring buffer shared by one writer and one reader thread; writes block while the buffer is full
/// and reads block until data arrives, the stream is closed, or keep-open allows returning a
/// partial read.
/// </summary>
internal sealed class PipeStream : Stream
{
    private byte[] _buf;
    // Schreibzeiger
    private int _outpos;
    // Lesezeiger
    private int _inpos;
    // Buffer ist voll, wenn Schreib- und Lesezeiger gleich sind
    private bool _full;
    private bool _paused;
    private bool _closed;
    private bool _keepOpen;
    // Damit in Position gelesen werden kann
    private long _position;

    // Blockiert das Schreiben, bis Daten gelesen wurden
    private System.Threading.AutoResetEvent _writeEvent = new System.Threading.AutoResetEvent(false);
    /// <summary>
    /// Default capacity is 32 MiB (33554432 bytes); the whole buffer is allocated up front in the
    /// constructor.
    /// </summary>
    private int _capacity = 33554432;

    public PipeStream()
    {
        _buf = new byte[_capacity];
        _inpos = 0;
        _outpos = 0;
    }

    public PipeStream(int Length)
    {
        // No check on Length: zero or negative fails in the array allocation, and a capacity of
        // zero would make Write spin forever.
        _capacity = Length;
        _buf = new byte[_capacity];
        _inpos = 0;
        _outpos = 0;
    }

    // Länge des Buffers (Nachrichtengröße)
    public int Capacity()
    {
        return _capacity;
    }

    // Ist das Lesen angehalten?
    public bool IsPaused()
    {
        return _paused;
    }

    // Lesen anhalten oder fortsetzen, beim Fortsetzen wartende Leser wecken
    public void SetPaused(bool value)
    {
        _paused = value;
        if (_paused == false)
        {
            lock (_buf)
            {
                Monitor.Pulse(_buf);
            }
        }
    }

    // Den Buffer auflösen
    public void ReleaseBuffer()
    {
        // After this, any Read, Write, Close or Length call fails because they lock on or index
        // _buf.
        _buf = null;
    }

    // Bereits gelesene Daten zurückgeben, ohne auf weitere Daten zu warten
    public bool IsKeepOpen()
    {
        return _keepOpen;
    }
    public void SetKeepOpen(bool value)
    {
        _keepOpen = value;
    }

    #region Methods

    public override void Close()
    {
        lock (_buf)
        {
            _closed = true;
            Monitor.Pulse(_buf);
            _writeEvent.Set();
        }
    }
    public override void Flush()
    {
    }
    public override long Seek(long position, SeekOrigin origin)
    {
        // Seeking never moves the pointers; every origin just reports the count of bytes read so
        // far.
        if (origin == SeekOrigin.Begin && position == _position)
        {
            return _position;
        }
        if (origin == SeekOrigin.Current)
        {
            return _position;
        }
        return _position;
    }
    public override void SetLength(long value)
    {
        throw new Exception("The Method or Operation is not implemented.");
    }

    /// <summary>
    /// Liest die Daten aus dem Buffer, blockiert bis genug Daten vorhanden sind.
    /// </summary>
    /// <param name="buffer">Ausgabe Buffer.</param>
    /// <param name="offset">Start Pos.</param>
    /// <param name="count">Anzahl zu lesender Bytes.</param>
    /// <returns> Gibt die Anzahl der gelesenen Bytes zurück.</returns>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (buffer == null)
        {
            return 0;
        }
        if (count == 0)
        {
            return 0;
        }

        int retVal = 0;
        while (count > 0)
        {
            lock (_buf)
            {
                int len = 0;

                // Equal pointers are ambiguous, so _full decides: full means a whole lap from
                // _inpos to the end can be read, otherwise nothing is available.
                if (_inpos == _outpos)
                {
                    // Buffer ist voll oder leer
                    len = _full ? _buf.Length - _inpos : 0;
                }
                else if (_inpos > _outpos)
                {
                    // ab _in bis _buf.Length
                    len = _buf.Length - _inpos;
                }
                else
                {
                    // ab _in bis _out
                    len = _outpos - _inpos;
                }

                len = Math.Min(len, count);

                if (len <= 0)
                {
                    if (_closed)
                    {
                        break;
                    }
                    // Waits while nothing has been read yet, while paused, or when keep-open is
                    // off and the request is only partly filled; with keep-open on, a partial
                    // result is returned instead of blocking.
                    if (retVal == 0 || (retVal > 0 && !IsKeepOpen()) || _paused)
                    {
                        // Wakes a writer that may be waiting for free space before this reader
                        // sleeps, so the two do not wait on each other.
                        _writeEvent.Set();
                        Monitor.Wait(_buf);
                        // Re-evaluates the pointers after waking, since a write or Close may have
                        // changed them.
                        continue;
                    }
                    break;
                }

                Array.Copy(_buf, _inpos, buffer, offset, len);
                offset += len;
                count -= len;
                _inpos += len;
                // Nach dem Lesen ist der Buffer nicht mehr voll
                _full = false;
                retVal += len;
                // Wrap to the start once the end is reached; the next pass of the loop reads the
                // wrapped part.
                if (_inpos >= _capacity)
                {
                    _inpos = 0;
                }
                Monitor.Pulse(_buf);
                _writeEvent.Set();
            }
        }
        // _position only counts bytes handed out; it backs Seek and is never written back into the
        // pointers.
        _position += retVal;
        return retVal;
    }

    /// <summary>
    /// Schreibt die Daten in den Buffer, wenn der Buffer voll ist, wird solange gewartet bis die Daten gelesen wurden.
    /// </summary>
    /// <param name="buffer">Daten</param>
    /// <param name="offset">Offset in den Daten</param>
    /// <param name="count">Länge der Daten</param>
    public override void Write(byte[] buffer, int offset, int count)
    {
        if (buffer == null)
        {
            return;
        }

        // Zyklisch im Buffer rundreisen
        while (count > 0)
        {
            int len;

            // Pointers and the full flag are read together under the lock, so a read in between
            // cannot make a full buffer look empty; the reader only frees more space afterwards.
            lock (_buf)
            {
                // Wenn Schreibpointer und Lesepointer gleich sind, ist der Buffer voll oder leer
                if (_inpos == _outpos)
                {
                    len = _full ? 0 : _buf.Length - _outpos;
                }
                // Wenn Lesezeiger größer als Schreibzeiger ist, bis zum Lesezeiger schreiben (mehr soll nicht überschrieben werden)
                else if (_inpos > _outpos)
                {
                    len = _inpos - _outpos;
                }
                // sonst bis zum Ende des Buffers schreiben
                else
                {
                    len = _buf.Length - _outpos;
                }
            }
            len = Math.Min(len, count);

            if (len <= 0)
            {
                // Full buffer: waits until a reader frees space or Close sets the event.
                _writeEvent.WaitOne();
                if (_closed)
                {
                    // Writing into a closed pipe fails instead of blocking forever.
                    throw new System.IO.EndOfStreamException();
                }
            }
            else
            {
                lock (_buf)
                {
                    // A successful write reopens the stream, so a Close followed by a Write does
                    // not end the stream for the reader.
                    _closed = false;

                    // Daten an die aktuelle Position anfügen
                    Array.Copy(buffer, offset, _buf, _outpos, len);
                    offset += len;
                    count -= len;
                    _outpos += len;

                    // _out auf den tatsächlichen Buffer begrenzen falls das Ende erreicht ist
                    if (_outpos >= _capacity)
                    {
                        _outpos = 0;
                    }

                    // Schreibzeiger hat den Lesezeiger erreicht, der Buffer ist voll
                    if (_outpos == _inpos)
                    {
                        _full = true;
                    }

                    Monitor.Pulse(_buf);
                }
            }
        }
    }

    #endregion

    #region Properties

    public override bool CanRead
    {
        get
        {
            return true;
        }
    }
    public override bool CanSeek
    {
        get
        {
            return false;
        }
    }
    public override bool CanWrite
    {
        get
        {
            return true;
        }
    }
    public override long Length
    {
        get
        {
            // Zeiger sind gleich: Buffer ist voll oder leer
            if (_inpos == _outpos)
            {
                return _full ? _buf.Length : 0;
            }
            // Der Lesezeiger steht hinter dem Schreibzeiger, die Daten laufen über das Ende des Buffers
            if (_inpos > _outpos)
            {
                // Data wraps around: bytes from _inpos to the end plus bytes from 0 to _outpos,
                // e.g. capacity 100, _inpos 80, _outpos 20 gives 40.
                return _buf.Length - (_inpos - _outpos);
            }
            return _outpos - _inpos;
        }
    }
    public override long Position
    {
        get
        {
            // Always reports 0 regardless of how much was read.
            return 0;
        }
        set
        {
            throw new System.Exception("The Method or Operation is not implemented.");
        }
    }
    #endregion
}
