/*
 * Defines the result codes used by the SharePoint connection and upload code, plus a holder that
 * keeps the latest code and turns it into a display message. Callers set ErrID after each step,
 * then read it back or ask GetErrorMessage for the text. A new holder starts at Default.
 */
namespace SharePointLib
{
    /// <summary>
    /// エラー戻り値の一覧
    /// </summary>
    public enum ErrorID
    {
        Default = 0,          // エラーなし
        S1 = 1,             // SUCCESS, 認証成功
        S2 = 2,             // SUCCESS, ファイルアップ成功
        E1 = 3,             // ERROR, 認証失敗
        EU1 = 4,            // ERROR, 認証失敗でプロキシ認証必要および社内プロキシ取得できない場合
        E2 = 5,             // ERROR, ファイルのアップ失敗
        E3 = 6,             // ERROR, 認証失敗
        E4 = 7,             // ERROR, サーバーエラー
        E5 = 8,             // ERROR, ファイルのサイズオーバー
        E6 = 9,             // ERROR, ファイルのパスが長すぎる
        E7 = 10,             // ERROR, ユーザーがキャンセル
        E99 = 11,            // ERROR, その他エラー
    }

    /// <summary>
    /// Holds one ErrorID at a time. Each assignment overwrites the previous one, so the value
    /// reflects only the last step that set it.
    /// </summary>
    public class BSHSPError
    {
        private ErrorID enumErrorID;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BSHSPError()
        {
            enumErrorID = ErrorID.Default;
        }

        //CP-26084
        public ErrorID ErrID
        {
            get { return enumErrorID; }
            set { enumErrorID = value; }
        }

        //CP-26156
        public string GetErrorMessage()
        {
            string errMsg = string.Empty;

            // Only S1, S2 and E1 through E6 have their own text. Default, EU1, E7 and E99 all fall
            // to the default branch, so a user cancel (E7) shows the same message as an unknown
            // error.
            switch (enumErrorID)
            {
                case ErrorID.S1:
                    errMsg = "接続成功";
                    break;
                case ErrorID.S2:
                    errMsg = "Upload成功";
                    break;
                case ErrorID.E1:
                    errMsg = "接続失敗";
                    break;
                case ErrorID.E2:
                    errMsg = "Upload失敗";
                    break;
                case ErrorID.E3:
                    errMsg = "認証失敗";
                    break;
                 case ErrorID.E4:
                    errMsg = "Server Error";
                    break;
                case ErrorID.E5:
                    errMsg = "File Size Over";
                    break;
                case ErrorID.E6:
                    errMsg = "Pathが長すぎる";
                    break;
                default:
                    errMsg = "未知エラーを発生した";
                    break;

            }

            return errMsg;

        }
    }
}
