/*
 * Loads the popup allow list from PopupBlockExclusionList.json, which sits in the folder of the
 * executing assembly, into a list of Root/URL pairs. Load must run before PopupAllowList is read.
 * It returns true only when the file exists, its text is not empty, it parses, and the result is
 * not null. Failures are logged through Log and reported as false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace PolicyRegister
{
    /// <summary>
    /// 設定
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Folder of the running executable. The JSON file name is joined to it with a backslash.
        /// </summary>
        private readonly string ConfigDirectory
            = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // 許可対象リスト
        public List<PopupBlockExclusionList> PopupAllowList;

        /// <summary>
        /// 設定ファイル読み込み
        /// PopupBlockExclusionList.jsonから必要な情報を取得する
        /// </summary>
        public Boolean Load()
        {
            var ret = false;
            // Reset first so a failed parse leaves an empty list rather than an earlier one.
            PopupAllowList = new List<PopupBlockExclusionList>(); // リスト初期化

            // PopupBlockExclusionList.jsonから許可対象リストを取得
            var fileName = ConfigDirectory + "\\" + "PopupBlockExclusionList.json";
            Log.Info("JSONファイル読み込み --> " + fileName);
            if (File.Exists(fileName))
            {
                var jsonText = File.ReadAllText(fileName);
                // An empty file skips parsing and leaves ret false, so Load returns false without
                // logging an error.
                if (jsonText != "")
                {
                    try
                    {
                        // JSONをリストオブジェクトに変換
                        PopupAllowList = JsonConvert.DeserializeObject<List<PopupBlockExclusionList>>(jsonText);
                        // JSON text of null deserializes to a null list, which makes ret false and
                        // leaves PopupAllowList null.
                        ret = PopupAllowList != null;
                    }
                    catch (Exception e)
                    {
                        Log.Error("JSONObjectへの変換で例外が発生 --> [" + e.Message + "]");
                        return false;
                    }
                }
            }
            else
            {
                Log.Error("JSONファイルが見つからない --> [" + fileName + "]");
                return false;
            }

            return ret;
        }
    }

    /// <summary>
    /// ポップアップブロッキング許可対象URLファイルのリスト化
    /// </summary>
    public class PopupBlockExclusionList
    {
        public string Root
        {
            get; set;
        }
        public string URL
        {
            get; set;
        }
    }
}
