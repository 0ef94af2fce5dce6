using System;
using System.IO;
using System.IO.Ports;
using Microsoft.SPOT;

namespace Zmodem
{
    /// <summary>
    /// Receives files by ZMODEM over a serial port from a sender such as lrzsz's sz; each lands
    /// at filePrefix plus its name (folders the sender names are dropped). doTasks does one step
    /// per call (one header or one subpacket) and returns 0 until the session ends: 1 when the
    /// sender finished (ZFIN), -1 when it stopped sending, -2 when it cancelled, -4 when a file
    /// could not be written, -5 after too many bad frames.
    /// </summary>
    public class ZmodemReceiver
    {
        /// <summary>Prepended to each received file's name.</summary>
        public string filePrefix = "";

        const int HeaderTimeout = 10000;
        const int MaxTries = 6;
        const int MaxErrors = 20;

        enum State { SendInit, WaitHeader, ReadInfo, ReadData }

        readonly ZmodemLink _link;
        /// <summary>When set, each file received and the end of the session go to Debug.Print.</summary>
        readonly bool _verbose;
        readonly byte[] _hdr = new byte[4];
        /// <summary>Big enough for lrzsz's 8 KB subpackets.</summary>
        readonly byte[] _data = new byte[8192];
        State _state = State.SendInit;
        FileStream _file;
        string _name;
        long _pos;
        int _tries, _errors;
        bool _writeFailed;

        public ZmodemReceiver(SerialPort port, bool verbose)
        {
            _link = new ZmodemLink(port);
            _verbose = verbose;
        }

        public int doTasks()
        {
            int t, count;
            switch (_state)
            {
                case State.SendInit:
                    ZmodemLink.PutPos(_hdr, 0);
                    _hdr[3] = ZmodemLink.CANFDX | ZmodemLink.CANOVIO | ZmodemLink.CANFC32;
                    _link.SendHexHeader(ZmodemLink.ZRINIT, _hdr);
                    _state = State.WaitHeader;
                    return 0;

                case State.ReadInfo:
                    t = _link.ReadData(_data, HeaderTimeout, out count);
                    if (t < 0) return BadFrame(t, ZmodemLink.ZNAK);
                    return OpenFile(count);

                case State.ReadData:
                    t = _link.ReadData(_data, HeaderTimeout, out count);
                    if (t < 0) return BadFrame(t, ZmodemLink.ZRPOS);
                    try
                    {
                        _file.Write(_data, 0, count);
                    }
                    catch (Exception)
                    {
                        return Finish(-4);
                    }
                    _pos += count;
                    _tries = 0;
                    if (t == ZmodemLink.ZCRCW || t == ZmodemLink.ZCRCQ) SendPos(ZmodemLink.ZACK);
                    if (t == ZmodemLink.ZCRCW || t == ZmodemLink.ZCRCE) _state = State.WaitHeader;
                    return 0;
            }

            t = _link.ReadHeader(HeaderTimeout, _hdr, true);
            switch (t)
            {
                case ZmodemLink.ZRQINIT:
                    _state = State.SendInit;
                    return 0;
                case ZmodemLink.ZSINIT:
                    // The attention string is not needed: acknowledge it and go on.
                    t = _link.ReadData(_data, HeaderTimeout, out count);
                    if (t >= 0) SendPos(ZmodemLink.ZACK);
                    return 0;
                case ZmodemLink.ZFILE:
                    _state = State.ReadInfo;
                    return 0;
                case ZmodemLink.ZDATA:
                    if (_file == null)
                    {
                        _state = State.SendInit;
                        return 0;
                    }
                    _tries = 0;
                    // Data from elsewhere than where this file stands is asked for again.
                    if (ZmodemLink.GetPos(_hdr) != _pos) return BadFrame(ZmodemLink.ERROR, ZmodemLink.ZRPOS);
                    _state = State.ReadData;
                    return 0;
                case ZmodemLink.ZEOF:
                    // An end of file not at our position is stale and is read past.
                    if (_file == null || ZmodemLink.GetPos(_hdr) != _pos) return 0;
                    _file.Close();
                    _file = null;
                    if (_verbose) Debug.Print("Zmodem received " + _name + " (" + _pos + " bytes)");
                    _state = State.SendInit;
                    return 0;
                case ZmodemLink.ZFIN:
                    ZmodemLink.PutPos(_hdr, 0);
                    _link.SendHexHeader(ZmodemLink.ZFIN, _hdr);
                    // The sender's closing "OO" (after the CR LF of its ZFIN) is taken off the
                    // line so it does not reach the console.
                    long deadline = ZmodemLink.Deadline(1000);
                    for (int i = 0, o = 0; i < 4 && o < 2; i++)
                    {
                        int c = _link.Next(deadline);
                        if (c < 0) break;
                        if (c == 'O') o++;
                    }
                    return Finish(_writeFailed ? -4 : 1);
                case ZmodemLink.CANCEL:
                case ZmodemLink.ZCAN:
                case ZmodemLink.ZABORT:
                case ZmodemLink.ZFERR:
                    return Finish(-2);
                case ZmodemLink.TIMEOUT:
                    if (++_tries > MaxTries) return Finish(-1);
                    if (_file != null) SendPos(ZmodemLink.ZRPOS);
                    else _state = State.SendInit;
                    return 0;
                case ZmodemLink.ERROR:
                    return BadFrame(t, _file != null ? ZmodemLink.ZRPOS : ZmodemLink.ZNAK);
            }
            return 0;
        }

        /// <summary>
        /// Opens the file the ZFILE subpacket names and asks for its data from the start; a file
        /// that cannot be made is skipped.
        /// </summary>
        int OpenFile(int count)
        {
            int end = 0;
            while (end < count && _data[end] != 0) end++;
            char[] chars = new char[end];
            for (int i = 0; i < end; i++) chars[i] = (char)_data[i];
            _name = new string(chars);
            int cut = Math.Max(_name.LastIndexOf('/'), _name.LastIndexOf('\\'));
            _name = _name.Substring(cut + 1);
            _state = State.WaitHeader;
            try
            {
                _file = new FileStream(filePrefix + _name, FileMode.Create, FileAccess.Write);
            }
            catch (Exception)
            {
                _writeFailed = true;
                ZmodemLink.PutPos(_hdr, 0);
                _link.SendHexHeader(ZmodemLink.ZSKIP, _hdr);
                return 0;
            }
            _pos = 0;
            _tries = 0;
            SendPos(ZmodemLink.ZRPOS);
            return 0;
        }

        /// <summary>A frame that timed out or failed its check: ask for it again (ZRPOS from our
        /// position, or ZNAK for a header), and wait for the sender's next header.</summary>
        int BadFrame(int t, int reply)
        {
            if (t == ZmodemLink.CANCEL) return Finish(-2);
            if (++_errors > MaxErrors) return Finish(-5);
            if (reply == ZmodemLink.ZNAK)
            {
                ZmodemLink.PutPos(_hdr, 0);
                _link.SendHexHeader(ZmodemLink.ZNAK, _hdr);
            }
            else SendPos(reply);
            _state = State.WaitHeader;
            return 0;
        }

        void SendPos(int type)
        {
            ZmodemLink.PutPos(_hdr, _pos);
            _link.SendHexHeader(type, _hdr);
        }

        int Finish(int code)
        {
            if (_file != null) _file.Close();
            _file = null;
            _link.Release();
            if (_verbose) Debug.Print("Zmodem receive ended: " + code);
            return code;
        }
    }
}
