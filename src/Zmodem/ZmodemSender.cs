using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace Zmodem
{
    /// <summary>
    /// Sends one file by ZMODEM over any serial port (the console, or the modem in a login
    /// session) to a receiver such as lrzsz's rz. doTasks does one step per call (one header
    /// exchange or one 1 KB subpacket) and returns 0 until the session ends: 1 when the file
    /// was sent, -1 when the receiver stopped answering, -2 when it cancelled, -3 when it
    /// skipped the file, -4 when the file could not be read, -5 after too many resends.
    /// </summary>
    public class ZmodemSender
    {
        const int HeaderTimeout = 10000;
        /// <summary>Timeouts in a row before giving up.</summary>
        const int MaxTries = 6;
        /// <summary>Resend requests (ZRPOS) allowed for one file.</summary>
        const int MaxErrors = 20;
        const int BlockSize = 1024;
        /// <summary>Bytes sent before the sender stops with ZCRCW and waits for a ZACK; this is
        /// also when a ZRPOS from a receiver that saw a bad CRC gets read.</summary>
        const int Window = 8192;

        enum State { SendInit, WaitInit, SendFile, WaitFilePos, StartData, SendData, WaitAck, WaitEof, SendFin, WaitFin }

        readonly ZmodemLink _link;
        readonly string _path;
        readonly byte[] _hdr = new byte[4];
        readonly byte[] _block = new byte[BlockSize];
        State _state = State.SendInit;
        FileStream _file;
        long _length, _pos, _windowEnd;
        int _blockSize = BlockSize, _window = Window;
        int _tries, _errors;
        /// <summary>The code doTasks returns once the ZFIN exchange is over.</summary>
        int _outcome = 1;

        public ZmodemSender(SerialPort port, string path)
        {
            _link = new ZmodemLink(port);
            _path = path;
        }

        public int doTasks()
        {
            int t;
            switch (_state)
            {
                case State.SendInit:
                    ZmodemLink.PutPos(_hdr, 0);
                    _link.SendHexHeader(ZmodemLink.ZRQINIT, _hdr);
                    _state = State.WaitInit;
                    return 0;

                case State.WaitInit:
                    t = _link.ReadHeader(HeaderTimeout, _hdr, false);
                    if (t == ZmodemLink.ZRINIT) return StartFile();
                    return Unexpected(t, State.SendInit);

                case State.SendFile:
                    ZmodemLink.PutPos(_hdr, 0);
                    _hdr[3] = ZmodemLink.ZCBIN;
                    _link.SendBinHeader(ZmodemLink.ZFILE, _hdr);
                    byte[] info = FileInfo();
                    _link.SendData(info, info.Length, ZmodemLink.ZCRCW);
                    _state = State.WaitFilePos;
                    return 0;

                case State.WaitFilePos:
                    t = _link.ReadHeader(HeaderTimeout, _hdr, false);
                    if (t == ZmodemLink.ZRPOS) return Seek(ZmodemLink.GetPos(_hdr));
                    if (t == ZmodemLink.ZSKIP)
                    {
                        _outcome = -3;
                        _state = State.SendFin;
                        return 0;
                    }
                    // A second ZRINIT answers an earlier ZRQINIT, not the ZFILE: wait on for the reply to it.
                    if (t == ZmodemLink.ZNAK) return Retry(State.SendFile);
                    return Unexpected(t, State.SendFile);

                case State.StartData:
                    ZmodemLink.PutPos(_hdr, _pos);
                    if (_pos >= _length)
                    {
                        _link.SendHexHeader(ZmodemLink.ZEOF, _hdr);
                        _state = State.WaitEof;
                        return 0;
                    }
                    _link.SendBinHeader(ZmodemLink.ZDATA, _hdr);
                    _windowEnd = _pos + _window;
                    _state = State.SendData;
                    return 0;

                case State.SendData:
                    return SendBlock();

                case State.WaitAck:
                    t = _link.ReadHeader(HeaderTimeout, _hdr, false);
                    if (t == ZmodemLink.ZACK)
                    {
                        _tries = 0;
                        _state = State.StartData;
                        return 0;
                    }
                    if (t == ZmodemLink.ZRPOS) return Resend(ZmodemLink.GetPos(_hdr));
                    return Unexpected(t, State.StartData);

                case State.WaitEof:
                    t = _link.ReadHeader(HeaderTimeout, _hdr, false);
                    if (t == ZmodemLink.ZRINIT)
                    {
                        _file.Close();
                        _file = null;
                        _state = State.SendFin;
                        return 0;
                    }
                    if (t == ZmodemLink.ZRPOS) return Resend(ZmodemLink.GetPos(_hdr));
                    return Unexpected(t, State.StartData);

                case State.SendFin:
                    ZmodemLink.PutPos(_hdr, 0);
                    _link.SendHexHeader(ZmodemLink.ZFIN, _hdr);
                    _state = State.WaitFin;
                    return 0;

                default:
                    t = _link.ReadHeader(HeaderTimeout, _hdr, false);
                    if (t == ZmodemLink.ZFIN)
                    {
                        _link.SendRaw("OO");
                        return Finish(_outcome);
                    }
                    return Unexpected(t, State.SendFin);
            }
        }

        /// <summary>Takes the receiver's ZRINIT: its CRC and escaping wishes and buffer size, then
        /// opens the file.</summary>
        int StartFile()
        {
            _link.Crc32 = (_hdr[3] & ZmodemLink.CANFC32) != 0;
            _link.EscapeAll = (_hdr[3] & ZmodemLink.ESCCTL) != 0;
            int buffer = _hdr[0] | _hdr[1] << 8;
            if (buffer != 0 && buffer < _window) _window = buffer;
            if (_window < _blockSize) _blockSize = _window;
            try
            {
                _file = new FileStream(_path, FileMode.Open, FileAccess.Read);
                _length = _file.Length;
            }
            catch (Exception)
            {
                return Finish(-4);
            }
            _tries = 0;
            _state = State.SendFile;
            return 0;
        }

        /// <summary>The ZFILE subpacket: the name without folders, then "length mtime mode serial
        /// files-left bytes-left" (mtime and mode 0: unknown, so the receiver keeps its own).</summary>
        byte[] FileInfo()
        {
            int cut = Math.Max(_path.LastIndexOf('\\'), _path.LastIndexOf('/'));
            string name = _path.Substring(cut + 1);
            return Encoding.UTF8.GetBytes(name + "\0" + _length.ToString() + " 0 0 0 1 " + _length.ToString() + "\0");
        }

        int SendBlock()
        {
            int n = (int)Math.Min(_blockSize, _length - _pos);
            n = _file.Read(_block, 0, n);
            if (n <= 0) return Finish(-4);
            _pos += n;
            int end = _pos >= _length || _pos >= _windowEnd ? ZmodemLink.ZCRCW : ZmodemLink.ZCRCG;
            _link.SendData(_block, n, end);
            if (end == ZmodemLink.ZCRCW) _state = State.WaitAck;
            return 0;
        }

        /// <summary>Goes on from where the receiver asks (ZRPOS).</summary>
        int Seek(long pos)
        {
            SeekTo(pos);
            _tries = 0;
            _state = State.StartData;
            return 0;
        }

        void SeekTo(long pos)
        {
            if (pos > _length) pos = _length;
            _file.Seek(pos, SeekOrigin.Begin);
            _pos = pos;
        }

        /// <summary>A ZRPOS during the data: the receiver lost data from pos on, so send it again.</summary>
        int Resend(long pos)
        {
            if (++_errors > MaxErrors) return Finish(-5);
            return Seek(pos);
        }

        /// <summary>Anything but the awaited header: a timeout sends the last step again, a cancel
        /// ends the session, and other headers or garbled ones are read past.</summary>
        int Unexpected(int t, State again)
        {
            if (t == ZmodemLink.CANCEL || t == ZmodemLink.ZCAN || t == ZmodemLink.ZABORT || t == ZmodemLink.ZFERR) return Finish(-2);
            if (t != ZmodemLink.TIMEOUT) return 0;
            return Retry(again);
        }

        int Retry(State again)
        {
            if (++_tries > MaxTries) return Finish(-1);
            // Data not acknowledged is sent again from the start of its window.
            if (_state == State.WaitAck) SeekTo(_windowEnd - _window);
            _state = again;
            return 0;
        }

        int Finish(int code)
        {
            if (_file != null) _file.Close();
            _file = null;
            _link.Release();
            return code;
        }
    }
}
