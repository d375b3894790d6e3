// Stand-in for the PKI COM library's interop assembly (NetcaPkiLib), which this machine lacks:
// only the members the program calls. Certificates come from the device store that the device
// stand-in (stubs/device.c) reads, with the same visibility rule: a cloud key is seen only while
// the cloud keys are mounted. Select has no dialog: where the real one lets the user pick, this one
// takes the first certificate, in store order, for which the condition holds.
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace NetcaPkiLib
{
    public enum ENCODE_FORMAT
    {
        ENCODE_FORMAT_DER = 1,
        ENCODE_FORMAT_NETCA = 3
    }

    public enum ENCODE_POLICY
    {
        BASE64_ENCODE_POLICE_NULL
    }

    public interface Certificate
    {
        void Select(string deviceName, string matchCondition);
        object Encode(object format);
        int Match(string condition);
        string SerialNumber { get; }
    }

    public interface Utilities
    {
        string Base64Encode(byte[] data, ENCODE_POLICY policy);
    }

    public class UtilitiesClass : Utilities
    {
        public string Base64Encode(byte[] data, ENCODE_POLICY policy)
        {
            return Convert.ToBase64String(data);
        }
    }

    /// <summary>
    /// Conditions are terms Name='Value' joined by && and || (&& binds tighter), with parentheses;
    /// the names are InValidity, CertType, DeviceType and Algorithm.
    /// </summary>
    public class CertificateClass : Certificate
    {
        X509Certificate2 m_cert;
        int m_deviceType;
        string m_condition;
        int m_pos;

        public void Select(string deviceName, string matchCondition)
        {
            string store = Environment.GetEnvironmentVariable("DEVICE_STORE");
            if (!string.IsNullOrEmpty(store) && Directory.Exists(store))
            {
                bool mounted = File.Exists(Path.Combine(store, "mounted"));
                foreach (string device in Directory.GetDirectories(store).OrderBy(d => d, StringComparer.Ordinal))
                {
                    string typeFile = Path.Combine(device, "type");
                    if (!File.Exists(typeFile) || (File.Exists(Path.Combine(device, "cloud")) && !mounted))
                    {
                        continue;
                    }
                    m_deviceType = int.Parse(File.ReadAllText(typeFile).Trim());
                    foreach (string keypair in Directory.GetFiles(device, "*.pem").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        m_cert = X509Certificate2.CreateFromPem(File.ReadAllText(keypair));
                        if (Match(matchCondition) == 1)
                        {
                            return;
                        }
                    }
                }
            }
            m_cert = null;
            throw new Exception("没有符合条件的证书: " + matchCondition);
        }

        /// <summary>
        /// ENCODE_FORMAT_DER gives the DER bytes, ENCODE_FORMAT_NETCA (3) the PEM text.
        /// </summary>
        public object Encode(object format)
        {
            switch ((ENCODE_FORMAT)Convert.ToInt32(format))
            {
                case ENCODE_FORMAT.ENCODE_FORMAT_DER:
                    return m_cert.RawData;
                case ENCODE_FORMAT.ENCODE_FORMAT_NETCA:
                    return m_cert.ExportCertificatePem();
            }
            throw new ArgumentException("unsupported encode format: " + format);
        }

        public int Match(string condition)
        {
            m_condition = condition;
            m_pos = 0;
            bool result = Or();
            if (m_condition.Substring(m_pos).Trim().Length > 0)
            {
                throw new ArgumentException("bad condition: " + condition);
            }
            return result ? 1 : 0;
        }

        public string SerialNumber
        {
            get { return m_cert.SerialNumber; }
        }

        // Both sides are always parsed, so neither operator short-circuits.
        bool Or()
        {
            bool value = And();
            while (Take("||"))
            {
                value = And() | value;
            }
            return value;
        }

        bool And()
        {
            bool value = Term();
            while (Take("&&"))
            {
                value = Term() & value;
            }
            return value;
        }

        bool Term()
        {
            if (Take("("))
            {
                bool inner = Or();
                Expect(")");
                return inner;
            }
            int start = m_pos;
            while (m_pos < m_condition.Length && char.IsLetter(m_condition[m_pos]))
            {
                m_pos++;
            }
            string name = m_condition.Substring(start, m_pos - start);
            Expect("=");
            Expect("'");
            int end = m_condition.IndexOf('\'', m_pos);
            if (end < 0)
            {
                throw new ArgumentException("bad condition: " + m_condition);
            }
            string value = m_condition.Substring(m_pos, end - m_pos);
            m_pos = end + 1;
            return Attribute(name) == value;
        }

        bool Take(string token)
        {
            while (m_pos < m_condition.Length && m_condition[m_pos] == ' ')
            {
                m_pos++;
            }
            if (string.CompareOrdinal(m_condition, m_pos, token, 0, token.Length) != 0)
            {
                return false;
            }
            m_pos += token.Length;
            return true;
        }

        void Expect(string token)
        {
            if (!Take(token))
            {
                throw new ArgumentException("bad condition: " + m_condition);
            }
        }

        string Attribute(string name)
        {
            switch (name)
            {
                case "InValidity":
                    DateTime now = DateTime.Now;
                    return now >= m_cert.NotBefore && now <= m_cert.NotAfter ? "True" : "False";
                case "CertType":
                    X509KeyUsageExtension usage = m_cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                    X509KeyUsageFlags signing = X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation;
                    return usage == null || (usage.KeyUsages & signing) != 0 ? "Signature" : "Encrypt";
                case "DeviceType":
                    return m_deviceType.ToString();
                case "Algorithm":
                    PublicKey key = m_cert.PublicKey;
                    if (key.Oid.Value == "1.2.840.113549.1.1.1")
                    {
                        return "RSA";
                    }
                    // An EC key whose curve is SM2.
                    bool sm2 = key.Oid.Value == "1.2.840.10045.2.1"
                        && new AsnReader(key.EncodedParameters.RawData, AsnEncodingRules.DER).ReadObjectIdentifier() == "1.2.156.10197.1.301";
                    return sm2 ? "SM2" : key.Oid.Value;
            }
            throw new ArgumentException("unknown condition name: " + name);
        }
    }
}
