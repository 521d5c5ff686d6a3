/*
 * Registers sparse MSIX packages from the command line and unregisters them. Main reads a mode
 * flag, an install folder and one or more package names. For each name it first removes any
 * installed package with that name. In install mode it then registers the package file found in
 * the install folder, using that folder as the package's external location. Registration only
 * happens after the file's signing certificate passes a chain check and a publisher-name check.
 * All outcomes and errors go to Trace output rather than to the caller.
 */
using System;
using System.IO;
using System.Diagnostics;
using Windows.Management.Deployment;
using Windows.Foundation;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RALNONOR
{
    public class StartUp
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Trace.WriteLine("[drameza] Command line args: " + string.Join(" ", args));
            // Expects a mode in args[0], a folder in args[1] and at least one package name from
            // args[2] on; anything shorter does nothing.
            if (args.Length < 3)
                return;

            // Any mode other than "-i" or "-u" falls through and does nothing.
            if (args[0] == "-i")
            {
                String installPath = args[1];
                for (int i = 2; i < args.Length; i++)
                {
                    // Removing first means a package that is already installed is replaced rather
                    // than added a second time. Example: "-i C:\App Foo" removes Foo, then
                    // registers C:\App\Foo.msix.
                    String sparsePkgName = args[i];
                    removeSparsePackage(sparsePkgName);
                    registerSparsePackage(installPath, installPath+ Path.DirectorySeparatorChar + sparsePkgName + ".msix");
                    
                }
            }
            else if (args[0] == "-u")
            {
                // args[1] is still required here but is never read in this mode.
                for (int i = 2; i < args.Length; i++)
                {
                    String sparsePkgName = args[i];
                    removeSparsePackage(sparsePkgName);
                }
            }
            
        }

        /// <summary>
        /// Returns true only if the deployment reached Completed within the wait. The result is
        /// logged, and Main does not use it.
        /// </summary>
        private static bool registerSparsePackage(String externalLocation, String sparsePkgPath)
        {
            Trace.WriteLine("[drameza] registerSparsePackage location: " + externalLocation + ", pkgpath: " + sparsePkgPath);
            bool bRet = false;
            try
            {
                if (!VerifyMSIXSignature(sparsePkgPath))
                {
                    Trace.WriteLine("[drameza] registerSparsePackage check pkg signature failed. pkgpath: " + sparsePkgPath);
                    return bRet;
                }
                // Both paths must be absolute for these Uri constructors to accept them; a
                // relative path throws and is reported as false.
                Uri externalUri = new Uri(externalLocation);
                Uri packageUri = new Uri(sparsePkgPath);

                PackageManager packageManager = new PackageManager();
                
                // Register the sparse package with the external location
                AddPackageOptions addOptions = new AddPackageOptions();
                addOptions.ExternalLocationUri = externalUri;

                var deploymentOp = packageManager.AddPackageByUriAsync(packageUri, addOptions);

                ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
                deploymentOp.Completed = new AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress>((asyncInfo, status) =>
                {
                    opCompletedEvent.Set();
                });
                
                // After 10 seconds the wait gives up while the operation is still running. The
                // status is then not Completed, so the method reports false, but nothing cancels
                // the deployment.
                opCompletedEvent.WaitOne(10000);
                if (deploymentOp.Status == AsyncStatus.Completed)
                {
                    bRet = true;
                }

                Trace.WriteLine(string.Format("[drameza] registerSparsePackage finished,result:{0}, pkgpath: {1}", bRet, sparsePkgPath));
            }
            catch (Exception e)
            {
                Trace.WriteLine("[drameza] registerSparsePackage Exception: " + e.Message + ", StackTrace: " + e.StackTrace);
                return bRet;
            }

            return bRet;
        }

        /// <summary>
        /// Removes every installed package whose name matches exactly. Each removal gets up to 10
        /// seconds, and its result is never checked.
        /// </summary>
        private static void removeSparsePackage(String pkgName)
        {
            Trace.WriteLine("[drameza] removeSparsePackage pkgName: " + pkgName);
            try
            {
                PackageManager packageManager = new PackageManager();

                foreach (var package in packageManager.FindPackages())
                {
                    if (package.Id.Name == pkgName)
                    {
                        Trace.WriteLine("[drameza] removeSparsePackage pkgName: " + pkgName + " start.");
                        var deploymentOp = packageManager.RemovePackageAsync(package.Id.FullName);

                        ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
                        deploymentOp.Completed = new AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress>((asyncInfo, status) =>
                        {
                            opCompletedEvent.Set();
                        });
                        
                        opCompletedEvent.WaitOne(10000);
                        Trace.WriteLine("[drameza] removeSparsePackage pkgName: " + pkgName + " finished.");
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed, so in install mode registration still goes ahead
                // after a failed removal.
                Trace.WriteLine("[drameza] removeSparsePackage Exception: " + e.Message + ", StackTrace: " + e.StackTrace);
            }

        }
        
        /// <summary>
        /// Returns true only for an existing file whose Authenticode signer certificate builds a
        /// valid chain and whose subject CN starts with one of two accepted publisher names. Every
        /// other outcome, including any exception, returns false.
        /// </summary>
        public static bool VerifyMSIXSignature(String msixPath)
        {
            try
            {
                if (!File.Exists(Path.GetFullPath(msixPath)))
                {
                    return false;
                }
                // Throws for a file with no signature; the catch below turns that into false.
                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(msixPath));

                using (X509Chain chain = new X509Chain())
                {
                    // Revocation is checked online for every certificate in the chain. Expired
                    // certificates and unknown revocation status are tolerated, so mainly a known
                    // revocation or an untrusted root fails the build.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                        | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                        | X509VerificationFlags.IgnoreEndRevocationUnknown
                        | X509VerificationFlags.IgnoreCtlSignerRevocationUnknown;
                    // The chain must also allow the enhanced key usage given by this OID.
                    chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
                    if (!chain.Build(cert))
                    {
                        Trace.WriteLine("[drameza] VerifyMSIXSignature certificate chain validation failed. pkgpath: " + msixPath);
                        return false;
                    }
                }

                string subject = cert.Subject;
                if (subject.Length < 1)
                {
                    return false;
                }

                int nCN = subject.IndexOf("CN=");
                if (nCN < 0)
                {
                    return false;
                }
                // Takes everything from the first "CN=" to the end of the subject. For example,
                // "CN=X, O=Y" yields "X, O=Y", which is why a prefix match is used below.
                string strCN = subject.Substring(nCN + "CN=".Length);
                if (strCN.Length < 1)
                {
                    return false;
                }
                // The first accepted name is matched with its surrounding double quotes included.
                if (strCN.StartsWith("\"Fabrikam Productivity Corporation\"") || strCN.StartsWith("NORTHWIND LABS INC."))
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine("[drameza] VerifyMSIXSignature Exception: " + e.Message + ", StackTrace: " + e.StackTrace);
            }

            return false;
        }

    }

}
