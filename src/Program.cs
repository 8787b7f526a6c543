/*
 * A console menu that manages blobs in one container of the local storage emulator, reached
 * through DevelopmentStorageAccount. Menu reads a number and dispatches to an action. Each action
 * builds its own client and container reference from the shared container name. After the user
 * presses Enter, the action clears the screen and calls Menu again, so the loop runs by recursion
 * rather than iteration. Uploads pick a local file through a Windows Forms dialog.
 */
using System;
using System.Resources;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;

namespace ConsoleApplication1
{
    class Program
    {
        private static string sStorage = "storage";
        /// <summary>
        /// Container name used by every action; Azure requires container names in lowercase.
        /// </summary>
        private static string sContainer = "containertest";
        private static void Menu()
        {
            string selection;
            int Value;

            Console.WriteLine("0. Create Container" + Environment.NewLine + "1. List Blobs" + Environment.NewLine + "2. Insert Blob" + Environment.NewLine + "3. Delete Blob" + Environment.NewLine + "9. Exit");

            selection = Console.ReadLine();
            // Any non-numeric entry goes to the else branch. After a key press, Menu returns
            // without calling itself, and the whole call chain unwinds to end the program.
            if (int.TryParse(selection, out Value))
            {
                switch (Value)
                {
                    case 0:
                        CreateContainer();
                        break;
                    case 1:
                        ListBlobs();
                        break;
                    case 2:
                        InsertBlob();
                        break;
                    case 3:
                        DeleteBlob();
                        break;
                    case 9:
                        Environment.Exit(-1);
                        break;
                    // An unlisted number such as 5 also ends the program here, after a key press.
                    default:
                        Console.WriteLine("Wrong selection!" + Environment.NewLine + "Press any key for exit");
                        Console.ReadKey();
                        break;
                }
            }
            else
            {
                Console.WriteLine("You must type numeric value only!" + Environment.NewLine + "Press any kay for exit");
                Console.ReadKey();
            }
        }
        private static void CreateContainer()
        {
            CloudStorageAccount account = CloudStorageAccount.DevelopmentStorageAccount;
            CloudBlobClient client = account.CreateCloudBlobClient();
            CloudBlobContainer container = client.GetContainerReference(sContainer);
            // Returns false instead of failing when the container already exists, so choosing
            // option 0 twice is harmless.
            container.CreateIfNotExists();
            // Blob-level public access lets anyone read individual blobs by URL but not list the
            // container.
            container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob });
            Console.WriteLine(container.Uri.ToString());
            Console.ReadLine();
            Console.Clear();
            Menu();
        }
        private static void ListBlobs()
        {
            CloudStorageAccount account = CloudStorageAccount.DevelopmentStorageAccount;
            CloudBlobClient client = account.CreateCloudBlobClient();
            CloudBlobContainer container = client.GetContainerReference(sContainer);
            // A null prefix with flat listing set to true returns every blob in the container,
            // including those under virtual folder paths.
            foreach (var blob in container.ListBlobs(null, true))
            {
                if (blob.GetType() == typeof(CloudBlockBlob))
                {
                    Console.WriteLine($"block:{blob.Uri}");
                }
                else if (blob.GetType() == typeof(CloudPageBlob))
                {
                    Console.WriteLine($"page: {blob.Uri}");
                }
                else if (blob.GetType() == typeof(CloudBlobDirectory))
                {
                    Console.WriteLine($"dir: {blob.Uri}");
                }
            }
            Console.ReadLine();
            Console.Clear();
            Menu();
        }
        [STAThread]
        private static void InsertBlob()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Cancelling returns to the menu. The return keeps the upload code from running when
            // that nested Menu call eventually unwinds.
            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                Console.Clear();
                Menu();
                return;
            }
            CloudStorageAccount account = CloudStorageAccount.DevelopmentStorageAccount;
            CloudBlobClient client = account.CreateCloudBlobClient();
            CloudBlobContainer container = client.GetContainerReference(sContainer);
            FileInfo file = new FileInfo(openFileDialog.FileName);
            // The blob is named after the file name without its folder, so uploading a file with
            // an existing name overwrites that blob.
            CloudBlockBlob blobfile = container.GetBlockBlobReference(file.Name);
            using (Stream fileStream = openFileDialog.OpenFile())
            {
                blobfile.UploadFromStream(fileStream);
            }
            Console.WriteLine("File Uploaded");
            Console.ReadLine();
            Console.Clear();
            Menu();
        }
        private static void DeleteBlob()
        {
            CloudStorageAccount account = CloudStorageAccount.DevelopmentStorageAccount;
            CloudBlobClient client = account.CreateCloudBlobClient();
            CloudBlobContainer container = client.GetContainerReference(sContainer);
            Console.WriteLine("Insert the name of the blob");
            string response = Console.ReadLine();
            // The typed name must match the blob name exactly, including any virtual folder path.
            CloudBlockBlob blob = container.GetBlockBlobReference(response);
            // DeleteIfExists reports a missing blob by returning false, which selects the "not
            // found" message.
            if(blob.DeleteIfExists())
                Console.WriteLine("File Deleted");
            else
                Console.WriteLine("File not found");
            Console.ReadLine();
            Console.Clear();
            Menu();
        }
        /// <summary>
        /// OpenFileDialog needs a single-threaded apartment, and this attribute takes effect only
        /// on the entry point.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Menu();
        }
    }
}
