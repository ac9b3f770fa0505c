/*
 * Console tool that writes Edge and Internet Explorer popup-allow policy values under
 * HKEY_USERS\<sid> for one user. Main reads an SID and route flags from the arguments, loads the
 * allow list through Config, and then runs the Edge step and the IE step in that order. It stops
 * at the first failure with exit code 1 for bad arguments, 2 for a config failure, 3 for Edge and
 * 4 for IE. It returns 0 on success. IsRegistryAdd filters each list entry by its Root against the
 * chosen routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PolicyRegister
{
    class Program
    {
        /// <summary>
        /// Returns the exit code that the calling process sees. Each path logs its code before
        /// returning.
        /// </summary>
        static int Main(string[] args)
        {
            Log.Info("Policiesレジストリ登録ツール起動 コマンドライン引数 --> [" + string.Join(" ", args) + "]");

            // An empty SID means -sid was missing or had no value, and the check after the loop
            // rejects it.
            string sid = "";
            var root = new UsedRoot(false); // 全ルートを False で初期化、COMMON は常にレジストリへの登録対象とする

            // コマンドライン引数判定
            for (int i = 0; i < args.Length; i++)
            {
                // Matching is exact and case-sensitive. Unknown tokens are skipped without
                // consuming a value. For example, -sid S-1-5-21-x -ngw 1 sets the SID and the NGW
                // flag. A later -ngw 0 does not clear a flag that is already true.
                switch (args[i])
                {
                    // ログオン利用者用ポリシーフォルダ
                    case ("-normal"):
                        // The ++i consumes the flag's value; a missing value reads as null. Any
                        // value other than "1" leaves the flag false, and continue moves on to
                        // the next argument.
                        if (args.ElementAtOrDefault(++i) != "1") continue;
                        root.Normal = true;
                        break;
                    // 預かり中オーナー払出し用ポリシーフォルダ
                    case ("-ngw"):
                        if (args.ElementAtOrDefault(++i) != "1") continue;
                        root.NGW = true;
                        break;
                    // 預かり中解除時用ポリシーフォルダ
                    case ("-fgw"):
                        if (args.ElementAtOrDefault(++i) != "1") continue;
                        root.FGW = true;
                        break;
                    // 適用中用ポリシーフォルダ
                    case ("-hgw"):
                        if (args.ElementAtOrDefault(++i) != "1") continue;
                        root.HGW = true;
                        break;
                    // ユーザSID
                    case ("-sid"):
                        // A trailing -sid with no value yields an empty SID, and a repeated -sid
                        // keeps the last value.
                        sid = args.ElementAtOrDefault(++i) ?? "";
                        break;
                }
            }

            // エラーチェック ユーザSIDが取得できない場合、フォルダが指定されていない場合はエラー
            if (sid == "" || (!root.Normal && !root.NGW && !root.FGW && !root.HGW))
            {
                Log.Error("コマンドライン引数不正 コマンドライン引数 --> [" + string.Join(" ", args) + "]");
                Log.Info("Policiesレジストリ登録ツール終了 戻り値 --> [1]");
                Console.WriteLine("コマンドライン引数が不正です");
                return 1;
            }

            // 設定ファイル読み込み
            var config = new Config();
            // Load returns false for a missing file, empty text, a parse error or a JSON null, and
            // all of these map to exit code 2.
            if (!config.Load())
            {
                Log.Info("Policiesレジストリ登録ツール終了 戻り値 --> [2]");
                Console.WriteLine("設定ファイルの取得に失敗しました");
                return 2;
            }

            // PopupsAllowedForUrlsを登録する
            if (!RegisterPopupsAllowedForUrls(sid, root, config.PopupAllowList))
            {
                Log.Info("Policiesレジストリ登録ツール終了 戻り値 --> [3]");
                Console.WriteLine("PopupsAllowedForUrlsの登録に失敗しました");
                return 3;
            }

            // New Windows\Allowを登録する
            if (!RegisterNewWindowsAllow(sid, root, config.PopupAllowList))
            {
                // Values from the Edge step stay in the registry when this step fails. Nothing is
                // rolled back.
                Log.Info("Policiesレジストリ登録ツール終了 戻り値 --> [4]");
                Console.WriteLine("NewWindowsAllowの登録に失敗しました");
                return 4;
            }

            Log.Info("Policiesレジストリ登録ツール終了 戻り値 --> [0]");
            Console.WriteLine("登録が完了しました");
            return 0;
        }

        /// <summary>
        /// PopupsAllowedForUrlsにレジストリを登録する
        /// </summary>
        /// <param name="sid"></param>
        /// <param name="root"></param>
        /// <param name="popupAllowList"></param>
        private static bool RegisterPopupsAllowedForUrls(
            string sid, UsedRoot root, List<PopupBlockExclusionList> popupAllowList)
        {
            // Relative to HKEY_USERS, so path starts with the user's SID, as in
            // S-1-5-21-x\SOFTWARE\Policies\Microsoft\Edge\PopupsAllowedForUrls.
            var registryCtl = new RegistryController();
            var path = sid + "\\SOFTWARE\\Policies\\Microsoft\\Edge\\PopupsAllowedForUrls";

            Log.Info("PopupsAllowedForUrlsのレジストリを登録");

            // 既存のURLリストを取得
            // Returns an empty list when the key is absent or cannot be read, which makes
            // numbering start at 1.
            var RegistryKeyValue = registryCtl.GetKeyValues(Microsoft.Win32.Registry.Users, path);

            // 既存のIDから採番する
            var id = 1;
            // New names continue after the largest numeric value name. Names that don't parse as
            // int are ignored. For example, existing names 1, 3 and abc give id 4, and names that
            // are all non-numeric give 1.
            if (RegistryKeyValue.Count > 0)
            {
                // 既存の登録IDより大きい番号を採番する
                var numericIds = RegistryKeyValue
                    .Select(d => { if (int.TryParse(d["Name"], out int v)) return v; return default(int?); })
                    .Where(v => v.HasValue)
                    .Select(v => v.Value);
                id = numericIds.Any() ? numericIds.Max() + 1 : 1;
            }

            Log.Debug("PopupsAllowedForUrlsのIDを採番 --> [" + id + "]");

            // The list is non-null here because Main only calls this after Load returned true.
            foreach (var ele in popupAllowList)
            {
                // ルートフォルダ判定
                if (!IsRegistryAdd(ele, root)) continue;

                // Rewrites every *. into [*.], so *.example.com is stored as [*.]example.com. The
                // duplicate check below compares this rewritten form.
                var wkUrl = ele.URL.Replace("*.", "[*.]");
                // 値の重複チェック
                if (!RegistryKeyValue.Any(entry => entry["Value"] == wkUrl))
                {
                    // 値の重複がなければ登録する
                    if (!registryCtl.CreateValue(Microsoft.Win32.Registry.Users, path,
                        id.ToString(), wkUrl, Microsoft.Win32.RegistryValueKind.String))
                    {
                        // Returns at the first failed write. Values already written in this loop
                        // stay in the registry.
                        Log.Error("レジストリの登録に失敗しました --> [rootKey="
                            + Microsoft.Win32.Registry.Users.Name + ", path=" + path
                            + ", name=" + id.ToString() + ", value=" + wkUrl + ", kind="
                            + Microsoft.Win32.RegistryValueKind.String.ToString() + "]");
                        return false;
                    }
                    // Recording the new value in the in-memory list makes a URL that repeats later
                    // in the JSON count as a duplicate in this same run.
                    var wkRegistryKeyValue = new Dictionary<string, string>();
                    wkRegistryKeyValue.Add("Name", id.ToString());
                    wkRegistryKeyValue.Add("Value", wkUrl);
                    RegistryKeyValue.Add(wkRegistryKeyValue);
                    // The id only advances after a successful write, so numbering has no gaps for
                    // skipped or duplicate entries.
                    id++;
                }
                else
                {
                    // 既にレジストリキーが登録済みであれば処理しない
                    Log.Debug("レジストリキーが既に存在するため登録対象外");
                }
            }
            return true;
        }

        /// <summary>
        /// New Windows\Allowにレジストリを登録する
        /// </summary>
        /// <param name="sid"></param>
        /// <param name="root"></param>
        /// <param name="popupAllowList"></param>
        private static bool RegisterNewWindowsAllow(
            string sid, UsedRoot root, List<PopupBlockExclusionList> popupAllowList)
        {
            var registryCtl = new RegistryController();
            // The IE policy key sits beside Edge's under the same user SID. Allowed URLs go in its
            // Allow subkey.
            var path = sid + "\\SOFTWARE\\Policies\\Microsoft\\Internet Explorer\\New Windows";

            Log.Info("New Windows\\Allowのレジストリを登録");

            // リストボックスを許可
            if (!registryCtl.CreateValue(Microsoft.Win32.Registry.Users, path,
                "ListBox_Support_Allow", "1", Microsoft.Win32.RegistryValueKind.DWord))
            {
                // CreateValue has already logged the exception, so nothing more is logged here.
                return false;
            }

            // Each URL is both the value name and the data. A rerun overwrites the same name
            // instead of adding a copy, so no duplicate check is needed.
            foreach (var ele in popupAllowList)
            {
                // ルートフォルダ判定
                if (!IsRegistryAdd(ele, root)) continue;

                // CreateValue creates the Allow subkey if it doesn't exist yet.
                if (!registryCtl.CreateValue(Microsoft.Win32.Registry.Users, path + "\\Allow",
                    ele.URL, ele.URL, Microsoft.Win32.RegistryValueKind.String))
                {
                    Log.Error("レジストリの登録に失敗しました --> [rootKey="
                        + Microsoft.Win32.Registry.Users.Name + ", path=" + path
                        + "\\Allow" + ", name=" + ele.URL + ", value=" + ele.URL + ", kind="
                        + Microsoft.Win32.RegistryValueKind.String.ToString() + "]");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// レジストリキーに登録するか判定
        /// </summary>
        /// <param name="pb"></param>
        /// <param name="root"></param>
        private static bool IsRegistryAdd(PopupBlockExclusionList pb, UsedRoot root)
        {
            var flg = false;
            // COMMON entries pass whatever the route flags are. Every comparison is exact and
            // case-sensitive, so common or a null Root falls through to false.
            if (pb.Root == "COMMON")
            {
                flg = true;
            }
            else if (root.Normal && pb.Root == "NORMAL")
            {
                flg = true;
            }
            else if (root.HGW && pb.Root == "HGW")
            {
                flg = true;
            }
            else if (root.NGW && pb.Root == "NGW")
            {
                flg = true;
            }
            else if (root.FGW && pb.Root == "FGW")
            {
                flg = true;
            }

            // Logged at Debug level for every entry, whether or not it is registered.
            Log.Debug("レジストリ登録判定 --> [経路=" + pb.Root + ", URL=" + pb.URL + ", 判定結果=" + flg.ToString() + "]");
            return flg;
        }
    }
}
