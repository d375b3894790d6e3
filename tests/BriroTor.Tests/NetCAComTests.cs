/*
 * Tests NetCACom, the WeltanoYSTInterop and NetcaInterop singletons and the built BriroTor program
 * against the device store named by DEVICE_STORE. Most tests call MountAndSelect first, so they do
 * not depend on the mount state that an earlier test's unmount leaves behind. Results are checked
 * against the files in the store's 1-local and 2-cloud devices, against public-key verification or
 * openssl, or against the program's standard output and exit code. Parallel runs are turned off
 * because the store, the mount state and the singletons are shared by every test.
 */
using BriroTor;
using Weltano;
using NetcaPkiLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

// The tests share one device store (stubs/run makes it) and the interop singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriroTor.Tests
{
    public class NetCAComTests
    {
        /// <summary>
        /// Read once for the whole class; if DEVICE_STORE is unset this is null and every
        /// Path.Combine on it throws ArgumentNullException.
        /// </summary>
        static readonly string Store = Environment.GetEnvironmentVariable("DEVICE_STORE");

        /// <summary>
        /// Paths are relative to the cloud device folder, for example "seals/1-1-organization".
        /// </summary>
        static byte[] CloudFile(string name)
        {
            return File.ReadAllBytes(Path.Combine(Store, "2-cloud", name));
        }

        static X509Certificate2 StoreCert(string name)
        {
            return X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(Store, name)));
        }

        /// <summary>
        /// Mounting comes first because the cloud certificate is only visible while the cloud keys
        /// are mounted, as the unmount check in SelectsTheValidSignatureCertificateOnlyWhileMounted
        /// shows.
        /// </summary>
        static X509Certificate2 MountAndSelect(NetCACom com)
        {
            com.MountAllYSTCerts();
            return com.SelectCert();
        }

        /// <summary>
        /// Standard output is read to the end before WaitForExit; waiting first could hang once the
        /// pipe buffer fills. Standard error is not redirected, so callers compare standard output
        /// only.
        /// </summary>
        static string Run(ProcessStartInfo start, out int exitCode)
        {
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// Runs the built program with its input redirected, so Console.ReadKey does not wait.
        /// </summary>
        static string RunProgram(string libraryPath, string store, out int exitCode)
        {
            // Starts BriroTor.dll from the test output folder through the dotnet host.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "BriroTor.dll"));
            start.RedirectStandardInput = true;
            // A null argument keeps the test process's own library path or shared store, so
            // RunProgram(null, null, ...) runs the program in the same setup as the in-process
            // tests.
            start.Environment["LD_LIBRARY_PATH"] = libraryPath ?? Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
            start.Environment["DEVICE_STORE"] = store ?? Store;
            return Run(start, out exitCode);
        }

        [Fact]
        public void DriversAreInstalled()
        {
            Assert.True(new NetCACom().IsNetCAInstall());
        }

        [Fact]
        public void RunningServiceIsFound()
        {
            Assert.True(new NetCACom().StartYSTSerice());
        }

        [Fact]
        public void ProgramRunsToItsEndSilently()
        {
            int exitCode;
            // A normal run writes nothing to standard output and exits with 0.
            Assert.Equal("", RunProgram(null, null, out exitCode));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void ProgramSaysWhenDriversAreMissing()
        {
            string loaderOnly = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // Only kernel32.dll is copied, from the first folder in LD_LIBRARY_PATH, so the
                // program can load that library but none of the driver libraries.
                string built = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH").Split(':')[0];
                File.Copy(Path.Combine(built, "kernel32.dll"), Path.Combine(loaderOnly, "kernel32.dll"));
                int exitCode;
                // Only the first line of output is checked.
                Assert.Equal("驱动未安装", RunProgram(loaderOnly, null, out exitCode).Split('\n')[0]);
            }
            finally
            {
                Directory.Delete(loaderOnly, true);
            }
        }

        [Fact]
        public void MountingAStoreWithNoCloudKeyFailsWithTheDriversMessage()
        {
            // An empty temporary folder as the store has no device folders, so no cloud key can be
            // mounted; the whole output must be exactly that one line.
            string empty = Directory.CreateTempSubdirectory().FullName;
            try
            {
                int exitCode;
                Assert.Equal("没有可挂载的云密钥\n", RunProgram(null, empty, out exitCode));
            }
            finally
            {
                Directory.Delete(empty, true);
            }
        }

        [Fact]
        public void SelectsTheValidSignatureCertificateOnlyWhileMounted()
        {
            NetCACom com = new NetCACom();
            // The mounted selection must be the cloud device's 3-sign.pem; after the unmount the
            // same NetCACom can no longer find a certificate, and any exception type is accepted.
            Assert.Equal(StoreCert("2-cloud/3-sign.pem").RawData, MountAndSelect(com).RawData);
            WeltanoYSTInterop.Get().UnMountCloudKey();
            Assert.ThrowsAny<Exception>(() => com.SelectCert());
        }

        [Fact]
        public void SameCertificateCanBePickedTwice()
        {
            NetCACom com = new NetCACom();
            X509Certificate2 first = MountAndSelect(com);
            // X509Certificate equality compares issuer and serial number, so a second SelectCert
            // must find the same certificate.
            Assert.Equal(first, com.SelectCert());
            Assert.NotEmpty(com.GetSealData(first, ""));
        }

        [Fact]
        public void ReadsEachKindOfSealForTheSelectedCertificate()
        {
            NetCACom com = new NetCACom();
            X509Certificate2 cert = MountAndSelect(com);
            byte[] staff1 = CloudFile("staff/1-staff");
            byte[] staff2 = CloudFile("staff/2-staff");
            byte[] organization = CloudFile("seals/1-1-organization");
            byte[] personal = CloudFile("seals/2-2-personal");
            // Assert.Equal compares the arrays element by element, so the order matters too: both
            // staff seals, then the organization seal, then the personal seal. An empty filter
            // returns all of them, and each named filter returns only its own kind.
            Assert.Equal(new[] { staff1, staff2, organization, personal }, com.GetSealData(cert, ""));
            Assert.Equal(new[] { staff1, staff2 }, com.GetSealData(cert, "STAFF"));
            Assert.Equal(new[] { organization }, com.GetSealData(cert, "ORGANIZATION"));
            Assert.Equal(new[] { personal }, com.GetSealData(cert, "ARTIFIFCIAL"));
            // The local device's certificate has no seals, so the result is empty rather than an
            // exception.
            Assert.Empty(com.GetSealData(StoreCert("1-local/1-sign.pem"), ""));

            // A seal lookup that fails, here with the cloud key unmounted, says so.
            Certificate selected = new CertificateClass();
            selected.Select("Device", "InValidity='True'&&CertType='Signature'&&DeviceType='71'");
            WeltanoYSTInterop.Get().UnMountCloudKey();
            Dictionary<int, List<byte[]>> sealInfo = new Dictionary<int, List<byte[]>>();
            // Both lookups must report failure and add nothing to the dictionary they share.
            Assert.False(WeltanoYSTInterop.Get().GetStaffSeal(selected, ref sealInfo));
            Assert.False(NetcaInterop.Get().GetSealFromDevice(selected, NetcaInterop.NETCA_SEAL_TYPE_NETCA_SEAL, ref sealInfo));
            Assert.Empty(sealInfo);
        }

        [Fact]
        public void SignsWithTheCloudKeysSm2Key()
        {
            NetCACom com = new NetCACom();
            X509Certificate2 cert = MountAndSelect(com);
            // A random 32-byte digest, so the signature cannot come from a stored value.
            byte[] digest = RandomNumberGenerator.GetBytes(32);
            byte[] signature = Convert.FromBase64String(com.GetSignValue(cert, digest));
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "cert.pem"), cert.ExportCertificatePem());
                File.WriteAllBytes(Path.Combine(dir, "digest"), digest);
                File.WriteAllBytes(Path.Combine(dir, "signature"), signature);
                // openssl verifies with the public key from the certificate (-certin); success
                // needs both the exact message on standard output and exit code 0.
                ProcessStartInfo verify = new ProcessStartInfo("openssl", "pkeyutl -verify -certin -inkey cert.pem -in digest -sigfile signature");
                verify.WorkingDirectory = dir;
                int exitCode;
                Assert.Equal("Signature Verified Successfully\n", Run(verify, out exitCode));
                Assert.Equal(0, exitCode);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SignsOnlyASha1DigestWithAnRsaKey()
        {
            X509Certificate2 cert = StoreCert("1-local/1-sign.pem");
            // SHA1 gives a 20-byte digest, which is checked with PKCS#1 v1.5 padding; a 32-byte
            // digest must give null instead of a signature.
            byte[] digest = SHA1.HashData(Encoding.UTF8.GetBytes("document"));
            byte[] signature = Convert.FromBase64String(NetcaInterop.Get().signHash(cert, digest));
            Assert.True(cert.GetRSAPublicKey().VerifyHash(digest, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            Assert.Null(NetcaInterop.Get().signHash(cert, new byte[32]));
        }

        [Fact]
        public void FailedSigningIsLoggedInTheTrustReaderFolder()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TrustReader");
            string log = Path.Combine(dir, "NetCA_log.log");
            bool hadDir = Directory.Exists(dir);
            // A snapshot of the log is taken, so only the bytes that this test appends are checked
            // and the earlier content can be put back afterwards.
            byte[] before = File.Exists(log) ? File.ReadAllBytes(log) : null;
            // The folder is created before the call; the finally block removes it only if it did
            // not exist before.
            Directory.CreateDirectory(dir);
            try
            {
                // Signing with a null certificate must throw NullReferenceException and also write
                // a log entry.
                Assert.Throws<NullReferenceException>(() => new NetCACom().GetSignValue(null, new byte[32]));
                byte[] after = File.ReadAllBytes(log);
                // Decoding starts at the old length; for example, if the log held 120 bytes
                // before, only bytes from offset 120 onward must start with "signHash:".
                int start = before == null ? 0 : before.Length;
                Assert.StartsWith("signHash:", Encoding.UTF8.GetString(after, start, after.Length - start));
            }
            finally
            {
                // Restores the state found before the test: the folder is removed if it was
                // created here, the log is deleted if it did not exist, and otherwise the old
                // bytes are written back.
                if (!hadDir)
                {
                    Directory.Delete(dir, true);
                }
                else if (before == null)
                {
                    File.Delete(log);
                }
                else
                {
                    File.WriteAllBytes(log, before);
                }
            }
        }
    }
}
