/*
 * Saves objects to files in a named folder under the app's local PCLStorage root as DataContract
 * XML, loads them back, and reads a file or a whole stream into memory. SaveData and LoadData work
 * as a pair: SaveData creates the folder if needed and overwrites the file, and LoadData reads it
 * back with a serializer for the same T. On failure both remove the file instead of throwing;
 * LoadData then returns default(T) and SaveData returns false. ReadFile and ReadFully stand alone,
 * and ReadFully doubles its buffer until the stream ends.
 */
using System;
using PCLStorage;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.Serialization;

namespace EvteNix.Utils
{
    public class Storage
    {
        /// <summary>
        /// The outer handler catches any exception from finding the folder or file, such as a
        /// missing folder or file, and returns default(T), which is null for reference types.
        /// </summary>
        public async static Task<T> LoadData<T>(string folderName, string fileName)
        {
            try
            {
                IFolder rootFolder = FileSystem.Current.LocalStorage;
                IFolder folder = await rootFolder.GetFolderAsync(folderName);
                IFile file = await folder.GetFileAsync(fileName);
                // A file that exists but cannot be opened or read as T is deleted, so the same bad
                // content is not read again on the next load.
                try
                {
                    using (Stream stream = await file.OpenAsync(PCLStorage.FileAccess.Read))
                    {
                        DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(T));
                        return (T)dataContractSerializer.ReadObject(stream);
                    }
                }
                catch (SerializationException)
                {
                    // The delete is started without awaiting it, so default(T) is returned before
                    // the delete finishes.
                    file.DeleteAsync().ConfigureAwait(false);
                    return default(T);
                }
                catch (Exception)
                {
                    file.DeleteAsync().ConfigureAwait(false);
                    return default(T);
                }
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Exceptions from creating the folder or file are not caught here and reach the caller;
        /// only a failure while opening or writing returns false.
        /// </summary>
        public async static Task<bool> SaveData<T>(string folderName, string fileName, T dataToSave)
        {
            IFolder rootFolder = PCLStorage.FileSystem.Current.LocalStorage;
            IFolder folder = await rootFolder.CreateFolderAsync(folderName,
                    CreationCollisionOption.OpenIfExists);
            // ReplaceExisting overwrites any earlier file, so the old data is gone before the new
            // data is written.
            IFile file = await folder.CreateFileAsync(fileName,
                CreationCollisionOption.ReplaceExisting);
            try
            {
                using (Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                {
                    DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(T));
                    dataContractSerializer.WriteObject(stream, dataToSave);
                    return true;
                }
            }
            catch (Exception)
            {
                // Removes the partly written file, so a later LoadData finds no file instead of
                // truncated content.
                file.DeleteAsync().ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// Unlike LoadData, nothing is caught here: a missing folder or file raises an exception to
        /// the caller.
        /// </summary>
        public async static Task<string> ReadFile(string folderName, string filepath)
        {
            string toret = "";
            IFolder rootFolder = FileSystem.Current.LocalStorage;
            IFolder folder = await rootFolder.GetFolderAsync(folderName);
            IFile file = await folder.GetFileAsync(filepath);
            using (Stream stream = await file.OpenAsync(PCLStorage.FileAccess.Read))
            {
                toret = new StreamReader(stream).ReadToEnd();
            }
            return toret;
        }

        /// <summary>
        /// Reads until Read returns 0; initialLength is only the starting buffer size, and the
        /// result is trimmed to the exact byte count.
        /// </summary>
        public static byte[] ReadFully(Stream stream, int initialLength)
        {
            // If we've been passed an unhelpful initial length, just
            // use 32K.
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            // Each Read fills only the free part of the buffer, from offset read up to its end.
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // If we've reached the end of our buffer, check to see if there's
                // any more information
                if (read == buffer.Length)
                {
                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done
                    if (nextByte == -1)
                    {
                        // Here the buffer is exactly full and holds the whole stream, so it is
                        // returned without copying.
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }
            // Buffer is now too big. Shrink it.
            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }
    }
}
