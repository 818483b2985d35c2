/*
 * Builds two pieces of recording-file data. MetaDataBuffer wraps one metadata record and writes it
 * as a packet type byte, the encoded time code, the encoded length and the metadata bytes. It also
 * appends the record's start offset to a list it shares with its creator; callers size the
 * destination with Length before calling Write. EndMetadata produces a SOAP-envelope XML document
 * describing the end of a file and returns it in a MemoryStream rewound to the start, which
 * MemoryStreamToString can read back as text.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;

namespace SessionRecording.Utils
{
    /** <summary>Generic holder for metadata and its surrounding packet information.</summary>
     */
    class MetaDataBuffer
    {
        /** <summary>Indicates the type of metadata</summary>
         */
        private PacketType m_PacketType;
        /** <summary>Usec offset from packet header start time.</summary>
         */
        public byte[] m_EncodedTimeCode;
        /** <summary>Length of metadata, encoded.</summary>
         */
        private byte[] m_EncodedLength;
        /** <summary>The metadata being sent.</summary>
         */
        private MemoryStream m_Metadata;
        /** <summary>Reference to metadata collection, so we can record our offset.
         */
        private List<int> m_MetadataOffsets;

        /// <summary>
        /// Keeps references to the given arrays, stream and list, not copies; the stream is closed
        /// by this object's finalizer, and the offset list stays shared with whoever passed it in.
        /// </summary>
        public MetaDataBuffer(PacketType packetType, byte[] encodedTimeCode, byte[] encodedLength,
            MemoryStream metadata, List<int> metadataOffsets)
        {
            m_PacketType = packetType;
            m_EncodedTimeCode = encodedTimeCode;
            m_EncodedLength = encodedLength;
            m_Metadata = metadata;
            m_MetadataOffsets = metadataOffsets;
        }

        ~MetaDataBuffer()
        {
            // We need to close it ourselves as ownership is transferred
            // from CMetadataCollector to CMetadataBuffer.
            if(m_Metadata != null)
                m_Metadata.Close();
        }

        /** <summary>Total buffer length.</summary>
         */
        public int Length()
        {
            // One byte for the packet type plus the three parts; e.g. a 4-byte time code, a 2-byte
            // length and 100 metadata bytes give 1 + 4 + 2 + 100 = 107.
            return 1 + m_EncodedTimeCode.Length + m_EncodedLength.Length + (int)m_Metadata.Length;
        }

        /** <summary>Serialize to the given destination.</summary>
         * <param name="destination">Byte buffer to write to.  Must be as large as at least Length().</param>
         * <param name="offset">Byte position to write at.</param>
         */
        public void Write(byte[] destination, int offset)
        {
            // Record our offset so we can retrieve it later.
            m_MetadataOffsets.Add(offset);

            destination[offset++] = (byte)m_PacketType;

            System.Buffer.BlockCopy(m_EncodedTimeCode, 0, destination, offset, m_EncodedTimeCode.Length);
            offset += m_EncodedTimeCode.Length;

            System.Buffer.BlockCopy(m_EncodedLength, 0, destination, offset, m_EncodedLength.Length);
            offset += m_EncodedLength.Length;

            // Rewound first because the stream may sit at its end. The whole stream is copied, so
            // destination needs at least offset + Length() bytes, or BlockCopy or Read throws
            // ArgumentException.
            m_Metadata.Position = 0;
            m_Metadata.Read(destination, offset, (int)m_Metadata.Length);
        }
    }

    [Serializable]
    public class EndMetadata
    {
        [Serializable]
        public enum EndReasons : short
        {
            Unknown = 0,
            Logoff,
            Rollover,
            Trigger,
            Incomplete,
            Dormant,
            Deny,
            EndpointRecordEnded,
        }

        public Guid nextFileGuid = new Guid();
        /** <summary>DateTime.Now.Ticks</summary>
         */
        public long endTimeTicks;

        /** <summary>DateTime.UtcNow.Ticks</summary>
         */
        public long endTimeUtcTicks;

        /** <summary>Reason why the file ended.</summary>
         */
        public EndReasons endReason;

        public EndMetadata()
        {

        }
        /// <summary>
        /// Uses the two arguments, not the same-named fields, and writes endReason as the fixed
        /// text EndpointRecordEnded, whatever the endReason field holds.
        /// </summary>
        public MemoryStream SerializeToSoap(long endTimeTicks, long endTimeUtcTicks)
        {

            XmlDocument xmlDoc = new XmlDocument();
            // Envelope and Body use the SOAP-ENV prefix in the SOAP envelope namespace,
            // EndMetadata gets prefix a1 in its own namespace, and the child elements are created
            // with no namespace.
            XmlElement envelopeElement = xmlDoc.CreateElement("SOAP-ENV", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
            envelopeElement.SetAttribute("SOAP-ENV:encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/");
            xmlDoc.AppendChild(envelopeElement);

            envelopeElement.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            envelopeElement.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            envelopeElement.SetAttribute("xmlns:SOAP-ENC", "http://schemas.xmlsoap.org/soap/encoding/");
            envelopeElement.SetAttribute("xmlns:clr", "http://schemas.microsoft.com/soap/encoding/clr/1.0");

            XmlElement bodyElement = xmlDoc.CreateElement("SOAP-ENV", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
            envelopeElement.AppendChild(bodyElement);

            XmlElement endMetadataElement = xmlDoc.CreateElement("a1", "EndMetadata", "http://schemas.microsoft.com/clr/nsassem/SmAudCommon/SsRecCommon");
            endMetadataElement.SetAttribute("id", "ref-1");
            bodyElement.AppendChild(endMetadataElement);

            XmlElement nextFileGuidElement = xmlDoc.CreateElement("nextFileGuid");
            endMetadataElement.AppendChild(nextFileGuidElement);

            // Writes the eleven elements _a to _k, each with the text 0, regardless of
            // nextFileGuid.
            for (char c = 'a'; c <= 'k'; c++)
            {
                XmlElement tempElement = xmlDoc.CreateElement("_" + c);
                tempElement.InnerText = "0";
                nextFileGuidElement.AppendChild(tempElement);
            }

            XmlElement endTimeTicksElement = xmlDoc.CreateElement("endTimeTicks");
            endTimeTicksElement.InnerText = endTimeTicks.ToString();
            endMetadataElement.AppendChild(endTimeTicksElement);

            XmlElement endTimeUtcTicksElement = xmlDoc.CreateElement("endTimeUtcTicks");
            endTimeUtcTicksElement.InnerText = endTimeUtcTicks.ToString();
            endMetadataElement.AppendChild(endTimeUtcTicksElement);

            XmlElement endReasonElement = xmlDoc.CreateElement("endReason");
            endReasonElement.InnerText = "EndpointRecordEnded";
            endMetadataElement.AppendChild(endReasonElement);

            MemoryStream memoryStream = new MemoryStream();
            xmlDoc.Save(memoryStream);
            // Rewound so the caller reads the document from its first byte.
            memoryStream.Seek(0, SeekOrigin.Begin);

            return memoryStream;
        }
        /// <summary>
        /// Reads from position 0 whatever the current position is; disposing the StreamReader also
        /// closes the stream, so the stream cannot be read or rewound afterwards.
        /// </summary>
        public static string MemoryStreamToString(MemoryStream stream)
        {
            stream.Position = 0;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

    }
}
