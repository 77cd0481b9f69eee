/*
 * Reads a BER-encoded SNMP message from a byte array one element at a time, driven by the caller.
 * Each Expect method checks the next type code, reads a length and the content, and advances one
 * shared position. Opening a sequence or PDU pushes a frame holding a fresh id and the offset
 * where that element ends. ReadByte refuses to read past the innermost frame's end or the array's
 * end, and ExpectEnd pops the frame and checks that it closed exactly there. A caller therefore
 * walks the message in encoding order, loops over a sequence's items with IsEndOf, closes ids
 * innermost first, and finishes with ExpectDataEnd; each violation throws
 * SnmpIncomingBytesScanException with the byte offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;
using Replay.Core.Implementation.Snmp.Exceptions;

namespace Replay.Core.Implementation.Snmp.Parser
{
    public class SnmpRawDataScanner : ISnmpRawDataScanner
    {
        /// <summary>
        /// Only these eight codes are accepted by ExpectPduBegin; any other code read there throws.
        /// </summary>
        private static readonly SnmpDataType[] _pduTypes = new[]
        {
            SnmpDataType.Get,
            SnmpDataType.GetNext,
            SnmpDataType.Set,
            SnmpDataType.TrapV1,
            SnmpDataType.GetBulk,
            SnmpDataType.Inform,
            SnmpDataType.TrapV2,
            SnmpDataType.Report
        };

        private readonly byte[] _rawData;

        /// <summary>
        /// Open frames, innermost on top; each records its id and its exclusive end offset.
        /// </summary>
        private readonly Stack<SubobjectInternalInfo> _subobjects;

        /// <summary>
        /// Index of the next byte to read; it only moves forward.
        /// </summary>
        private int _position;
        /// <summary>
        /// Next frame id to hand out; it grows with every begun frame, so ids are unique within one
        /// scanner.
        /// </summary>
        private int _nextId;

        public SnmpRawDataScanner(byte[] rawData)
        {
            _rawData = rawData;
            _position = 0;
            _nextId = 0;
            _subobjects = new Stack<SubobjectInternalInfo>();
        }

        #region ISnmpRawDataScanner Members

        /// <summary>
        /// True once every byte is consumed, even if frames are still open; IsFinished also
        /// requires that all frames are closed.
        /// </summary>
        public bool IsAtEnd
        {
            get { return _position == _rawData.Length; }
        }

        public bool IsFinished
        {
            get { return IsAtEnd && !_subobjects.Any(); }
        }

        /// <summary>
        /// Returns just the new frame's id, which the caller later passes to IsEndOf and ExpectEnd
        /// for this sequence.
        /// </summary>
        public int ExpectSequenceBegin()
        {
            return ExpectBegin(SnmpDataType.Sequence).Id;
        }

        /// <summary>
        /// Returns the type code as well as the id, so the caller can tell which PDU kind it is
        /// reading.
        /// </summary>
        public SnmpScanSegmentInfo ExpectPduBegin()
        {
            return ToParseSubobjectInfo(ExpectBegin(_pduTypes));
        }

        public void ExpectEnd(int id)
        {
            // The frame is popped before the checks, so after a throw it is no longer open.
            SubobjectInternalInfo info = _subobjects.Pop();
            // Frames must be closed innermost first; passing an outer id while an inner frame is
            // still open throws.
            if (id != info.Id)
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "The component being currently scanned is #{0} " +
                    "but the caller expects end of #{1} at byte {2}",
                    info.Id, id, _position);
                throw new SnmpIncomingBytesScanException(text);
            }
            // The position must equal the recorded end exactly; stopping short, for example with
            // an unread binding left, throws.
            if (_position != info.End)
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "The component #{0} ends at byte {1} " +
                    "but the caller expects its end at byte {2}",
                    id, info.End, _position);
                throw new SnmpIncomingBytesScanException(text);
            }
        }

        public int ExpectInt32()
        {
            ExpectTypeCode(SnmpDataType.Integer32);
            int length = ReadLength();
            // More than four content bytes cannot fit an int.
            if (length > 4)
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "A 32-bit integer cannot be longer than 4 bytes " +
                    "but {0} is encoded at byte {1}",
                    length, _position - 1);
                throw new SnmpIncomingBytesScanException(text);
            }
            // The first content byte is the most significant. If its top bit is set the value is
            // negative, so the accumulator starts at -1 and the shifts keep ones in the high bits.
            // Example: 02 01 FF gives (-1 << 8) | 0xFF = -1, while 02 02 00 80 gives 0 and then (0
            // << 8) | 0x80 = 128.
            byte lastByte = ReadByte();
            int result = (lastByte & 0x80) == 0x80 ? -1 : 0;
            result <<= 8;
            result |= lastByte;
            // The remaining bytes are appended big-endian, eight bits at a time.
            for (int i = 1; i < length; i++)
            {
                result <<= 8;
                result |= ReadByte();
            }
            return result;
        }

        public SnmpOctetString ExpectOctetString()
        {
            ExpectTypeCode(SnmpDataType.OctetString);
            int length = ReadLength();
            // ReadLength has already checked that this many bytes remain in the array, and
            // ReadByte also enforces the enclosing frame's end.
            byte[] value = new byte[length];
            for (int i = 0; i < length; i++)
            {
                value[i] = ReadByte();
            }
            return new SnmpOctetString(value);
        }

        public SnmpObjectIdentifier ExpectObjectIdentifier()
        {
            ExpectTypeCode(SnmpDataType.ObjectIdentifier);
            int length = ReadLength();
            List<uint> result = new List<uint>();
            // The first content byte packs the first two arcs as 40 * first + second; for example
            // 0x2B (43) splits into 1 and 3.
            byte firstByte = ReadByte();
            int secondInt;
            int firstInt = Math.DivRem(firstByte, 40, out secondInt);
            result.Add((uint)(byte)firstInt);
            result.Add((uint)(byte)secondInt);
            uint soFar = 0;
            // Later arcs are base-128 with the high bit marking continuation. Each byte adds its
            // low seven bits, and an arc is complete at a byte whose high bit is clear, so 0x86
            // 0x48 gives (6 << 7) + 0x48 = 840.
            for (int i = 1; i < length; i++)
            {
                byte currentByte = ReadByte();
                soFar <<= 7;
                soFar += (uint)(currentByte & 0x7F);
                if ((currentByte & 0x80) == 0)
                {
                    result.Add(soFar);
                    soFar = 0;
                }
            }
            return new SnmpObjectIdentifier(result);
        }

        /// <summary>
        /// Accepts a NULL of any declared length and discards its content bytes.
        /// </summary>
        public void ExpectNull()
        {
            ExpectTypeCode(SnmpDataType.Null);
            int length = ReadLength();
            for (int i = 0; i < length; i++)
            {
                ReadByte();
            }
        }

        /// <summary>
        /// Reads only the type code; no length is read after it.
        /// </summary>
        public void ExpectEndMarker()
        {
            ExpectTypeCode(SnmpDataType.EndMarker);
        }

        /// <summary>
        /// Final check after parsing: every frame must be closed and every byte consumed, otherwise
        /// it throws.
        /// </summary>
        public void ExpectDataEnd()
        {
            if (_subobjects.Any())
            {
                string text = "There are still open subsequences";
                throw new SnmpIncomingBytesScanException(text);
            }
            if (_position != _rawData.Length)
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "There is still unparsed data, parsing stopped at byte {0}",
                    _position);
                throw new SnmpIncomingBytesScanException(text);
            }
        }

        /// <summary>
        /// Lets a caller loop over a sequence's items. It is true only when the innermost open
        /// frame has this id and the position has reached that frame's end, and false when no frame
        /// is open. The caller must still call ExpectEnd afterwards.
        /// </summary>
        public bool IsEndOf(int id)
        {
            if (!_subobjects.Any())
            {
                return false;
            }
            SubobjectInternalInfo info = _subobjects.Peek();
            return (info.Id == id) && (info.End == _position);
        }

        #endregion

        /// <summary>
        /// The length must fit in the bytes left in the whole array. A negative result, which
        /// arises when a long-form length overflows into the sign bit, also throws. Fitting inside
        /// the enclosing frame is left to ReadByte.
        /// </summary>
        private int ReadLength()
        {
            int length = ReadPackedInt32();
            if (length < 0 || length > _rawData.Length - _position)
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "A length of {0} is encoded before byte {1} " +
                    "but only {2} byte(s) of data remain",
                    length, _position, _rawData.Length - _position);
                throw new SnmpIncomingBytesScanException(text);
            }
            return length;
        }

        /// <summary>
        /// Short form: a first byte below 0x80 is the length itself. Long form: its low seven bits
        /// count the following bytes, which are read big-endian, so 0x82 0x01 0x00 gives 256.
        /// </summary>
        private int ReadPackedInt32()
        {
            byte firstByte = ReadByte();
            if ((firstByte & 0x80) == 0)
            {
                return firstByte;
            }

            int lengthOfLength = firstByte & 0x7F;
            int length = 0;
            for (int i = 0; i < lengthOfLength; i++)
            {
                length <<= 8;
                length |= ReadByte();
            }

            return length;
        }

        private byte ReadByte()
        {
            // Every read passes two guards, the end of the array and the end of the innermost open
            // frame, so no element can read into its parent's remaining bytes.
            if (_position >= _rawData.Length)
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "An attempt was made to read after the end of data at byte {0}",
                    _position);
                throw new SnmpIncomingBytesScanException(text);
            }
            if (_subobjects.Any() && (_position >= _subobjects.Peek().End))
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "An attempt was made to read after the end of a " +
                    "component at byte {0}", _position);
                throw new SnmpIncomingBytesScanException(text);
            }
            return _rawData[_position++];
        }

        /// <summary>
        /// Reads one byte and accepts it only if it is a defined value of enum T; the raw byte is
        /// returned for the caller to cast.
        /// </summary>
        private byte ReadEnum<T>() where T : struct, IConvertible
        {
            Type type = typeof(T);
            byte value = ReadByte();
            object boxedValue = Enum.ToObject(type, value);
            if (!Enum.IsDefined(type, boxedValue))
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "A value of {0} type was expected but got an invalid " +
                    "value {1} at byte {2}", type, value, _position - 1);
                throw new SnmpIncomingBytesScanException(text);
            }
            return value;
        }

        private SnmpDataType ReadTypeCode()
        {
            return (SnmpDataType)ReadEnum<SnmpDataType>();
        }

        /// <summary>
        /// The error offset is _position - 1 because the type byte has just been read.
        /// </summary>
        private void VerifyTypeCode(IEnumerable<SnmpDataType> expectedTypes, SnmpDataType actualType)
        {
            if (!expectedTypes.Contains(actualType))
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "Wrong type code at byte {0}: type(s) ({1}) expected but got {2}",
                    _position - 1, string.Join(", ", expectedTypes), actualType);
                throw new SnmpIncomingBytesScanException(text);
            }
        }

        private void VerifyTypeCode(SnmpDataType expectedType, SnmpDataType actualType)
        {
            VerifyTypeCode(new[] {expectedType}, actualType);
        }

        private SnmpDataType ExpectTypeCode(SnmpDataType expectedType)
        {
            SnmpDataType actualType = ReadTypeCode();
            VerifyTypeCode(expectedType, actualType);
            return actualType;
        }

        private SnmpDataType ExpectTypeCode(IEnumerable<SnmpDataType> expectedTypes)
        {
            SnmpDataType actualType = ReadTypeCode();
            VerifyTypeCode(expectedTypes, actualType);
            return actualType;
        }

        private SubobjectInternalInfo ExpectBegin(SnmpDataType expectedType)
        {
            return ExpectBegin(() => ExpectTypeCode(expectedType));
        }

        private SubobjectInternalInfo ExpectBegin(IEnumerable<SnmpDataType> expectedTypes)
        {
            return ExpectBegin(() => ExpectTypeCode(expectedTypes));
        }

        /// <summary>
        /// The type code is read and checked first, then the length, and the frame ends that many
        /// bytes after the length field. For example, 30 03 02 01 05 at offset 0 yields a Sequence
        /// frame ending at offset 5.
        /// </summary>
        private SubobjectInternalInfo ExpectBegin(Func<SnmpDataType> typeGetter)
        {
            SnmpDataType type = typeGetter();
            int length = ReadLength();
            int end = _position + length;
            SubobjectInternalInfo result = new SubobjectInternalInfo(_nextId, end, type);
            _nextId++;
            _subobjects.Push(result);
            return result;
        }

        private static SnmpScanSegmentInfo ToParseSubobjectInfo(SubobjectInternalInfo info)
        {
            return new SnmpScanSegmentInfo(info.Type, info.Id);
        }

        /// <summary>
        /// Bookkeeping for one open element: its id, the exclusive offset where its content ends,
        /// and the type code that opened it.
        /// </summary>
        private struct SubobjectInternalInfo
        {
            private readonly int _id;
            private readonly int _end;
            private readonly SnmpDataType _type;

            public SubobjectInternalInfo(int id, int end, SnmpDataType type)
            {
                _id = id;
                _end = end;
                _type = type;
            }

            public int Id
            {
                get { return _id; }
            }

            public int End
            {
                get { return _end; }
            }

            public SnmpDataType Type
            {
                get { return _type; }
            }
        }
    }
}
