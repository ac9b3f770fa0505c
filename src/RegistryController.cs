/*
 * Reads and writes values under a given root registry key, logging each call through Log.
 * GetKeyValues returns one dictionary per value of a subkey, holding the keys Name and Value.
 * CreateValue sets one value and creates the subkey path when it is absent. Both methods catch
 * every exception. Reads return whatever was collected so far, and writes return false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PolicyRegister
{
    /// <summary>
    /// レジストリ操作クラス
    /// </summary>
    public class RegistryController
    {
        /// <summary>
        /// レジストリのKeyValueを返す
        /// </summary>
        /// <param name="rootKey">対象のキーの上位キー</param>
        /// <param name="path">対象のキーのパス</param>
        /// <returns>GetValueName()とGetValue(key)の結果を辞書に格納</returns>
        public List<Dictionary<string, string>> GetKeyValues(RegistryKey rootKey, string path)
        {
            // Created before the try, so callers always get a list back, possibly empty, and never
            // null from this method.
            var keyValues = new List<Dictionary<string, string>>();
            try
            {
                Log.Info("レジストリを取得 --> [rootKey=" + rootKey.Name + ", path=" + path + "]");
                using (var rk = rootKey.OpenSubKey(path))
                {
                    if (rk == null)
                    {
                        // A missing key goes to this method's own catch. It is logged as an error
                        // and an empty list is returned.
                        throw new Exception("レジストリキーが開けません(" + path + ")]");
                    }
                    foreach (var key in rk.GetValueNames())
                    {
                        var obj = rk.GetValue(key);
                        Log.Debug(String.Format("レジストリ名=値 --> [{0}]=[{1}]", key, obj));
                        var entry = new Dictionary<string, string>();
                        entry.Add("Name", key);
                        // Data of any kind is stored as its ToString text, so a DWORD of 1 becomes
                        // "1".
                        entry.Add("Value", obj.ToString());
                        keyValues.Add(entry);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("レジストリ取得で例外が発生しました --> [" + e.Message + "]");
            }
            // An exception partway through the loop returns the entries read before it.
            return keyValues;
        }

        /// <summary>
        /// レジストリに値を登録する
        /// </summary>
        /// <param name="rootKey">対象のキーの上位キー</param>
        /// <param name="path">対象のキーのパス</param>
        /// <param name="name">対象のキーの項目名</param>
        /// <param name="value">対象のキーの項目値</param>
        /// <param name="kind">対象のキーのデータタイプ</param>
        public Boolean CreateValue(RegistryKey rootKey, string path, string name, string value, RegistryValueKind kind)
        {
            try
            {
                Log.Info("レジストリを登録 --> [rootKey=" + rootKey.Name + ", path=" + path + ", name=" + name + ", value=" + value + ", kind=" + kind.ToString() + "]");
                // Opened writable. A null result means the key doesn't exist at this path.
                using (var rk = rootKey.OpenSubKey(path, true))
                {
                    if (rk == null)
                    {
                        Log.Debug("レジストリキーが存在しない(" + path + ")]");
                        // CreateSubKey creates any missing intermediate keys along path.
                        using (var newRk = rootKey.CreateSubKey(path))
                        {
                            newRk.SetValue(name, value, kind);
                        }
                    }
                    else
                    {
                        rk.SetValue(name, value, kind);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("レジストリ登録で例外が発生しました --> [" + e.Message + "]");
                // The message is already in the log, so callers only need the false result.
                return false;
            }
            return true;
        }
    }
}
