/*
 * Builds three AppInfo configurations and hands them to AppBase.Run, along with the native method
 * overrides and canned HTTP replies the configurations point to. Main fills each entry with glyph
 * tables, a gamepad-to-key-code map, an optional override callback and an HTTP-path callback. Each
 * HTTP-path callback registers the paths it serves and returns the function that builds the reply
 * bytes. Each override callback maps a Java method descriptor to a Method subclass. Its Execute
 * pops arguments from env.DataStack, reads or writes fields by index, calls back into Java through
 * ExecuteFromNative and pushes any result. The static fixed-point helpers, where one unit is 4096,
 * and hashCode support those overrides.
 */
using System;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.Core.Environment;
using JavaCore;
using JavaCore.VM;
using iGraphics;
using Environment = JavaCore.Environment;

namespace iAppli
{
	/// <summary>
	/// Holds the entry point, the callbacks the AppInfo entries point to, and the Method subclasses
	/// those callbacks register, all as static or nested members.
	/// </summary>
	class AppMain
	{
		/// <summary>
		/// Builds three AppInfo entries and calls app.Run once with them. Entries 0 and 2 load
		/// their glyph lists from long spaced strings, and entry 1 uses a short literal array.
		/// Entry 2 has no method overrides and is the only one with DrawSkip set.
		/// </summary>
		public static void Main (string[] args)
		{
			// The using block disposes app once Run returns, so every setting below must be in
			// place before the Run call at the end.
			using (AppBase app = new AppBase()) {
				// Registers a prefix and suffix pair for two script types on the font before any
				// application starts. This is done once for all three entries, not per AppInfo.
				Font.SetScriptString(Font.TScriptType.kOffsetX, "$x<", ">");
				Font.SetScriptString(Font.TScriptType.kSizeX, "$w<", ">");
				// The array is indexed 0 to 2, and every slot is filled below before Run receives
				// it.
				AppInfo[] info = new AppInfo[3];
				
				info[0] = new AppInfo();
				info[0].ApplicationTokn	 = null;
				info[0].ScoreboardTokns = null;
				info[0].Device = JavaCore.Platform.TDevice.DocomoSh;
				
				info[0].ScoreboardTokns	= null;
				info[0].PowNoUse = false;
				
				// Entry 0 gives only a pair of empty strings here; its real glyph data comes
				// through DefinedFontChars below.
				info[0].DefinedFontTexts =  new string[]{
													"",""
													};
				// Spaces separate the characters, and ToCharArray keeps each separator, so the
				// resulting array alternates spaces with the listed characters rather than holding
				// only the glyphs.
				string gaiji_char =  "  1 人 で ま す あ が っ て い く の 9 岩 に な り し ょ う 壊 せ る 。 エ リ ン ギ ャ ー ワ プ イ ノ チ ウ ム げ と 空 中 も ！ 爆 破 → 変 身 は 飛 べ ん 次 へ ｲ ﾉ ﾁ ｳ ﾑ 厳 禁 ﾜ ｰ ﾌ ﾟ 危 険 一 杯 上 下 反 転 弾 わ ぷ 矢 印 ２ ３ 胞 子 を 出 れ き 連 鎖 応 全 部 こ ゲ ら じ ど だ そ 口 早 脱 目 的 \u3000 始 歩 め レ ヤ ４ つ 魔 法 か け 事 画 面 内 取 、 さ 操 作 方 カ ソ ル キ ： 移 動 決 定 発 フ ト １ 更 メ ニ ュ 表 示 シ ョ ッ ボ タ ０ 高 速 「 」 ろ 跳 ね 種 類 効 果 対 象 段 差 登 体 四 障 害 物 周 囲 Ｄ Ｘ ス テ ジ 限 説 明 外 壁 よ た ひ び 緒 埋 大 丈 夫 家 ち ゃ ゴ 入 頑 ロ マ 輝 宝 石 帰 ハ 先 ガ 痛 死 素 通 普 何 パ ネ 乗 世 界 回 戻 不 思 議 行 強 制 誘 ５ 青 色 違 コ ア _ ズ ？ 地 点 ・ 導 ず 見 押 時 ク 道 真 場 合 ほ 気 づ 頭 選 択 黄 枠 ( 現 在 ) 今 別 使 用 み 央 ブ ツ 掴 最 後 指 以 両 端 赤 終 了 引 続 本 編 お 楽 オ ラ グ 信 え ペ 前 初 ド D X 版 & # x 3 0 E B / ; 数 セ 進 む 再 挑 戦 滅 撃 生 存 匹 残 間 計 得 新 W e b 位 失 敗 会 員 録 機 ユ ザ バ サ 度 × 8 7 6 5 4 2 Ｏ Ｎ Ｆ 小 無 遅 確 認 : p F r a m S t g C l ! G M i s N o w L d n . U y P c K - = ｽ ﾀ ﾄ 列 来 避 落 ｺ ﾞ ﾙ や 天 〜 ぐ 集 ぃ ミ ビ ダ 重 力 ∞ 竜 巻 橋 縦 横 尽 左 右 往 路 復 守 潜 十 字 架 鉄 針 ピ ＊ ｪ 直 線 肩 念 起 救 劇 愛 情 刹 那 ";
				info[0].DefinedFontChars =  gaiji_char.ToCharArray();
				
				info[0].DirKeysToTenKeys = false;
				// Each KeyInput ties a gamepad button to a character code. Entries 1 and 2 repeat
				// this exact table, so changing one button here does not change it for the others.
				info[0].OnScreenCtrlKeys =  new KeyInput[]{
										new KeyInput(GamePadButtons.Left, '\x0010'),
										new KeyInput(GamePadButtons.Up, '\x0011'),
										new KeyInput(GamePadButtons.Right, '\x0012'),
										new KeyInput(GamePadButtons.Down, '\x0013'),
										new KeyInput(GamePadButtons.Circle, '\x0014'),
										new KeyInput(GamePadButtons.L, '\x0015'),
										new KeyInput(GamePadButtons.R, '\x0016'),
										new KeyInput(GamePadButtons.Cross, '\x0020'),
										new KeyInput(GamePadButtons.Start, '\x0018'),
										new KeyInput(GamePadButtons.Triangle, '\x0000'),
										new KeyInput(GamePadButtons.Square, '\x0005'),
										};
				// These callbacks are handed over as delegates, so they run when AppBase invokes
				// them, not here. Each fills the dictionary it is given.
				info[0].MethodCb = EringyaApplicationOverrideMethods;
				info[0].HttpCb = EringyaApplicationHttpPaths;
				// Sixteen slots, with nonzero values only at indices 1, 3, 4 and 6. Those slots
				// hold the same codes the table above gives Up, Left, Right and Down, so analog
				// input reuses the d-pad key codes.
				info[0].AnalogKey= new int[]{
												0,
												'\x0011',
												0,
												'\x0010',
												'\x0012',
												0,
												'\x0013',
												0,
												0,
												0,
												0,
												0,
												0,
												0,
												0,
												0
											};
				
				info[0].DrawSkip = false;
				info[0].AnalogKeyLeftPulsUse = true;
				// Only entry 0 sets GraphicsConfig in this method; entries 1 and 2 leave it at
				// whatever AppInfo starts with.
				info[0].GraphicsConfig = new iGraphics.Config(16384, 1024, 2048, 2048, 1, 2048, 2048, 0.4f, Config.kDisplayStyleVertical, false, 0, 0, 0, 0.4f);
				
				info[1] = new AppInfo();
				info[1].ApplicationTokn	 = null;
				info[1].ScoreboardTokns = null;
				info[1].Device = JavaCore.Platform.TDevice.DocomoSh;
				
				info[1].ScoreboardTokns	= null;
				info[1].PowNoUse = false;
				
				// Entries come in pairs whose second string is always empty, 34 strings in all.
				info[1].DefinedFontTexts =  new string[]{
													"", "",
													"中ボス: ", "",
													"発見:", "",
													"電波状況が悪いか通信禁止設定です!", "",
													"通信中", "",
													"読込中", "",
													"しばらくお待ちください", "",
													"初回通信中", "",
													"ｴﾗｰ", "",
													"ｼｮｰﾄｽﾃｰｼﾞを18秒ｸﾘｱ", "",
													"ｽﾃｰｼﾞ1～4を全てｸﾘｱ", "",
													"ﾌｪｲｸｽﾃｰｼﾞを19秒ｸﾘｱ", "",
													"ｼｮｰﾄｽﾃｰｼﾞを14秒ｸﾘｱ", "",
													"WEBﾗﾝｷﾝｸﾞで50位以上", "",
													"ﾄﾞﾘﾌﾄｽﾃｰｼﾞを25秒ｸﾘｱ", "",
													"耐久ｽﾃｰｼﾞを35秒ｸﾘｱ", "",
													"ﾛﾝｸﾞｽﾃｰｼﾞを30秒ｸﾘｱ", ""
													};
				// Twelve characters in which every second one is a space, the same spaced layout
				// the two long glyph strings produce after ToCharArray.
				info[1].DefinedFontChars =  new char[]{' ',' ','1',' ','2',' ','3',' ','4',' ','5',' '};
				info[1].DirKeysToTenKeys = false;
				info[1].OnScreenCtrlKeys =  new KeyInput[]{
										new KeyInput(GamePadButtons.Left, '\x0010'),
										new KeyInput(GamePadButtons.Up, '\x0011'),
										new KeyInput(GamePadButtons.Right, '\x0012'),
										new KeyInput(GamePadButtons.Down, '\x0013'),
										new KeyInput(GamePadButtons.Circle, '\x0014'),
										new KeyInput(GamePadButtons.L, '\x0015'),
										new KeyInput(GamePadButtons.R, '\x0016'),
										new KeyInput(GamePadButtons.Cross, '\x0020'),
										new KeyInput(GamePadButtons.Start, '\x0018'),
										new KeyInput(GamePadButtons.Triangle, '\x0000'),
										new KeyInput(GamePadButtons.Square, '\x0005'),
										};
				// Entry 1 uses the Jigoku callbacks; its HTTP path and reply format differ from
				// entry 0's.
				info[1].MethodCb = JigokuApplicationOverrideMethods;
				info[1].HttpCb = JigokuApplicationHttpPaths;
				info[1].AnalogKey= new int[]{
												0,
												'\x0011',
												0,
												'\x0010',
												'\x0012',
												0,
												'\x0013',
												0,
												0,
												0,
												0,
												0,
												0,
												0,
												0,
												0 };
				
				info[1].DrawSkip = false;
				info[1].AnalogKeyLeftPulsUse = true;
				info[2] = new AppInfo();
				info[2].ApplicationTokn	 = null;
				info[2].ScoreboardTokns = null;
				info[2].Device = JavaCore.Platform.TDevice.DocomoSh;
				
				info[2].ScoreboardTokns	= null;
				info[2].PowNoUse = false;
				
				info[2].DefinedFontTexts =  new string[]{
													"会員登録をしてください","通信出来ませんでした"
													};
				// Built the same way as the entry 0 string: ToCharArray keeps the separating
				// spaces between the characters.
				string poitto_char = "  会 員 登 録 を し て く だ さ い 通 信 出 来 ま せ ん で た エ ラ ー が 発 生 。 電 波 状 況 と 設 定 確 認 は え 1 . ゲ ム ス タ ト 2 ン キ グ 3 説 明 4 の 終 了 ﾀ ｲ ﾄ ﾙ に 戻 り す か ? ; 月 間 W e b 閲 覧 ？ 算 申 訳 あ お 手 持 ち 機 種 ﾕ ｰ ｻ ﾞ ﾈ ﾑ 未 態 完 ﾊ 側 ｴ ﾗ 点 投 げ 回 数 ： - 位 他 見 る な   5 6 7 8 イ ル 振 動 : O F N ｹ 総 得 平 均 / ＜ \u3000 中 [ デ 読 込 ← → + ・ ﾌ ﾟ ﾘ ﾆ 同 じ 色 つ 以 上 そ ろ 消 制 限 こ 増 や ｶ X 降 っ 事 ﾅ ｿ ｷ 押 時 計 9 0 ° ず 転 可 能 為 横 並 べ 縦 割 端 外 れ 画 面 右 E V R 枠 入 ｨ ﾓ 突 、 全 変 効 果 高 下 ｼ 隣 字 倍 率 減 少 無 再 度 復 も 昇 形 描 連 鎖 一 み 有 混 誤 よ う 注 意 ょ 滅 豆 知 識 書 き 基 本 ら 様 斜 め 配 置 難 問 題 解 後 的 続 ど 用 長 必 要 不 欠 狙 現 ば ﾒ ｭ 〜 w ! H i S c o r L f C n t g ( ) I P T A l a D d u p s m = , * M ] B G K 各 W e b ﾗ ﾝ ｷ ﾝ ｸ ﾞ に て 順 位 が 確 認 で き ま す ";
				info[2].DefinedFontChars =  poitto_char.ToCharArray();
				info[2].DirKeysToTenKeys = false;
				info[2].OnScreenCtrlKeys =  new KeyInput[]{
										new KeyInput(GamePadButtons.Left, '\x0010'),
										new KeyInput(GamePadButtons.Up, '\x0011'),
										new KeyInput(GamePadButtons.Right, '\x0012'),
										new KeyInput(GamePadButtons.Down, '\x0013'),
										new KeyInput(GamePadButtons.Circle, '\x0014'),
										new KeyInput(GamePadButtons.L, '\x0015'),
										new KeyInput(GamePadButtons.R, '\x0016'),
										new KeyInput(GamePadButtons.Cross, '\x0020'),
										new KeyInput(GamePadButtons.Start, '\x0018'),
										new KeyInput(GamePadButtons.Triangle, '\x0000'),
										new KeyInput(GamePadButtons.Square, '\x0005'),
										};
				// Entry 2 registers no method overrides, so its program runs with no natives
				// replaced from this file.
				info[2].MethodCb = null;
				info[2].HttpCb = PoittoApplicationHttpPaths;
				info[2].AnalogKey= new int[]{
												0,
												'\x0011',
												0,
												'\x0010',
												'\x0012',
												0,
												'\x0013',
												0,
												0,
												0,
												0,
												0,
												0,
												0,
												0,
												0
											};
				
				// Entry 2 is the only configuration with DrawSkip enabled.
				info[2].DrawSkip = true;
				info[2].AnalogKeyLeftPulsUse = true;
				
				String Creator;
				String Title;
				// The comparison is an exact string match on "ja-JP". Every other language,
				// including other Japanese locale strings, gets the English creator and title.
				if(Sce.PlayStation.Core.Environment.SystemParameters.Language == "ja-JP"){
					Creator = "サンプル工房";
					Title = "ミニゲームパック1";
				}else{
					Creator = "Sample Works";
					Title = "MiniGamePack 1";
				}
				
				// Passes all three entries at once; the numeric argument is passed through
				// unchanged.
				app.Run(Creator, Title, info, 4);
			}
		}
		
		/// <summary>
		/// Registers one path mapped to "post:" and returns the handler for it. Dictionary.Add
		/// throws if the key is already present, so calling this twice on the same dictionary
		/// fails.
		/// </summary>
		private static ProxyHttpPostCallback EringyaApplicationHttpPaths(System.Collections.Generic.Dictionary<string, string> https)
		{
			https.Add("games.example/i/appli/epdx/app/rank.cgi","post:");
			return EringyaProxyHttpPost;
		}
		
		/// <summary>
		/// Builds the reply from query["mode"]: "write" gives the four bytes "0,0,", "score" gives
		/// the single byte "1", and any other mode returns null. The query must contain "mode",
		/// because ToString is called on the looked-up value.
		/// </summary>
		private static byte[] EringyaProxyHttpPost(Environment env, string url, System.Collections.Hashtable query) {

			byte[] data = null;
		
			if(query["mode"].ToString() == "write"){		
				data = new byte[]{
					(byte)'0',
					(byte)',',
					(byte)'0',
					(byte)',',
				};				
				// int.Parse throws if "clear" or "score" is missing or not numeric, so a malformed
				// write request ends in an exception instead of a reply. The parsed values do not
				// change the bytes returned.
				int clear = int.Parse(query["clear"] as string);
				int score = int.Parse(query["score"] as string);
				
				
			}else if(query["mode"].ToString() == "score"){
				data = new byte[]{
					(byte)'1',
				};				
				int stage = int.Parse(query["stage"] as string);
				int score = int.Parse(query["score"] as string);
			}
	
			return data;
		}
		
		/// <summary>
		/// Keys are "class.method(descriptor)" strings, the same form as a JVM method name plus its
		/// signature. Returning true tells the caller the table was filled.
		/// </summary>
		private static bool EringyaApplicationOverrideMethods(System.Collections.Generic.Dictionary<string, Method> natives)
		{
			natives.Add("b.r()Z", new b_r());
			natives.Add("b.o()V", new b_o());
			natives.Add("b.a(ZI)V", new b_a());
			natives.Add("a.a(II)I", new _a_a());
			natives.Add("b.mediaAction(Lcom/nttdocomo/ui/MediaPresenter;II)V", new b_mediaAction());
			return true;
		}
		
		/// <summary>
		/// Registers three paths: two carry a fixed query string, and the third is the bare path
		/// that ProxyHttpPost matches by full URL.
		/// </summary>
		private static ProxyHttpPostCallback DefinedApplicationHttpPaths(System.Collections.Generic.Dictionary<string, string> https)
		{
			https.Add("localhost/cgi/rank.cgi?uid=NULLGWDOCOMO&mode=view1","post:");
			https.Add("localhost/cgi/rank.cgi?uid=NULLGWDOCOMO&mode=view2","post:");
			https.Add("localhost/cgi/rank.cgi","post:");
			return ProxyHttpPost;
		}
		
		/// <summary>
		/// Starts from an empty array, so any URL other than the one compared below gets zero bytes
		/// rather than null.
		/// </summary>
		private static byte[] ProxyHttpPost(Environment env, string url, System.Collections.Hashtable query) {
			
			byte[] data = new byte[0];
			
			// Compares the full URL including its scheme, unlike the registration keys, which have
			// none. Inside, "view1" and "view2" both reply "1,-", and any other mode replies "-1".
			if(url == "http://localhost/cgi/rank.cgi"){
				if(query["mode"].ToString() == "view1"){
					data = new byte[]{
						(byte)'1',
						(byte)',',
						(byte)'-',
					};
				}else if(query["mode"].ToString() == "view2"){
					data = new byte[]{
						(byte)'1',
						(byte)',',
						(byte)'-',
					};
				}else{
					// The write branch needs "score" and "throw" as integers; a missing or
					// non-numeric value makes int.Parse throw before any reply is built.
					int score = int.Parse(query["score"] as string);
					int throws = int.Parse(query["throw"] as string);
					data = new byte[]{
						(byte)'-',
						(byte)'1',
					};
				}
			}
			
			return data;
		}
		
		/// <summary>
		/// Registers the same three paths as DefinedApplicationHttpPaths but returns
		/// PoittoProxyHttpPost, which forwards every call to ProxyHttpPost.
		/// </summary>
		private static ProxyHttpPostCallback PoittoApplicationHttpPaths(System.Collections.Generic.Dictionary<string, string> https)
		{
			https.Add("localhost/cgi/rank.cgi?uid=NULLGWDOCOMO&mode=view1","post:");
			https.Add("localhost/cgi/rank.cgi?uid=NULLGWDOCOMO&mode=view2","post:");
			https.Add("localhost/cgi/rank.cgi","post:");
			return PoittoProxyHttpPost;
		}
		
		private static byte[] PoittoProxyHttpPost(Environment env, string url, System.Collections.Hashtable query) {
			return ProxyHttpPost(env, url, query);
		}
		
		/// <summary>
		/// Registers a single path for entry 1 and returns JigokuProxyHttpPost.
		/// </summary>
		private static ProxyHttpPostCallback JigokuApplicationHttpPaths(System.Collections.Generic.Dictionary<string, string> https)
		{
			https.Add("localhost/rank.cgi","post:");
			return JigokuProxyHttpPost;
		}
		
		/// <summary>
		/// Builds a comma-separated reply whose first field is '2'. "write" gives 11 bytes and
		/// every other mode gives 32 bytes, with pos tracking the next byte to fill.
		/// </summary>
		private static byte[] JigokuProxyHttpPost(Environment env, string url, System.Collections.Hashtable query) {
			
			byte[] data;
			int pos = 0;
			
			if(query["mode"].ToString() == "write"){
				// Sized exactly: one byte for '2' plus five two-byte ",0" pairs gives 1 + 10 = 11,
				// so the result reads "2,0,0,0,0,0".
				data = new byte[11];
				data[pos++] = (byte)'2';
				System.Console.WriteLine("write" + data[0]);
				for(int i = 0; i < 5; i++){
					data[pos++] = (byte)',';
					data[pos++] = (byte)'0';
				}
				return data;
			}
			
			// Sized exactly: two bytes for "2," plus five six-byte groups gives 2 + 30 = 32. Each
			// group is a zero byte followed by ",0,0,".
			data = new byte[32];
			data[pos++] = (byte)'2';
			data[pos++] = (byte)',';
			System.Console.WriteLine("view" + data[0]);
			for(int i = 0; i < 5; i++){
				data[pos++] = 0;
				data[pos++] = (byte)',';
				data[pos++] = (byte)'0';
				data[pos++] = (byte)',';
				data[pos++] = (byte)'0';
				data[pos++] = (byte)',';
			}
			return data;
		}
		
		/// <summary>
		/// Replaces six methods of entry 1's Java classes with the natives defined below, keyed by
		/// "package/class.method(descriptor)".
		/// </summary>
		private static bool JigokuApplicationOverrideMethods(System.Collections.Generic.Dictionary<string, Method> natives)
		{
			natives.Add("GameClass/CGame.ReadStringFile()V", new ReadStringFile());
			natives.Add("GameClass/CGame.setSoftKeyLeft(Ljava/lang/String;ZZ)V", new SetSoftKeyLeft());
			natives.Add("GameState/CScene.GetTrap(II)I", new GetTrap());
			natives.Add("GameState/CGameScene.SortObject()V", new SortObject());
			natives.Add("GameState/CGameScene.DrawObject(Lcom/nttdocomo/ui/Graphics;)V", new DrawObject());
			natives.Add("GameClass/CPlayer.CollisionPlayer(II)V", new CollsionPlayer());
			return true;
		}
	
	/// <summary>
	/// Native body for b.mediaAction, registered with a four-slot frame. It finds which of the
	/// first two players raised the event and reacts only to event type 3.
	/// </summary>
	private sealed class b_mediaAction : Method
	{
		public  b_mediaAction () : base(17)
		{
			// Four slots, matching the four values Execute pops: two ints, the presenter and the
			// owner.
			this.parameters_real_size = this.parameters_size = 4;
		}
		
		public override void Execute  (Environment env)
		{
			
			// The stack holds the arguments last-first, so the second int argument comes off
			// before the first, then the object argument, then the receiver.
			Int32 unusedArg = env.DataStack.PopInt();
			Int32 eventType = env.DataStack.PopInt();
			Object source = env.DataStack.Pop();
			JavaObject presenter = source as JavaObject;
			JavaObject owner = env.DataStack.Pop() as JavaObject;
			// Static field 63 of the owner's class holds the player objects; fields 65, 67 and 68
			// hold the per-player arrays named below. Each array is written back after it changes.
			Object[] playerObjects = owner.jc.static_fields[63].GetObjectArray();
			
			JavaObject[] players = new JavaObject[playerObjects.Length];
			 for (int i2 = 0; i2 < playerObjects.Length; i2++) {
				 players[i2] = playerObjects[i2] as JavaObject;
			 }
			
			
			Byte[] playing = owner.jc.static_fields[65].GetByteArray();
			Int32[] trackIds = owner.jc.static_fields[67].GetIntArray();
			Byte[] looping = owner.jc.static_fields[68].GetByteArray();
			
			Int32 index = 0;
			
			// Searches only players 0 and 1. If neither matches, index ends at 2, and the check
			// below skips all handling.
			for(; index < 2; index++){
				
				if(players[index] == presenter){
					break;	
				}	
			}
			
			
			 // When the matched player's looping flag is set, it is pushed and restarted through
			 // method 16. Otherwise it is stopped through method 22, and its playing flag is
			 // cleared and its track id set to -1, both saved back to the statics.
			 if (2 > index && eventType == 3) {
		       	if (looping[index] != 0) {
		         	env.DataStack.Push(players[index]);
		         	env.ExecuteFromNative(players[1].jc.methods[16]);
		       	} else {
		         	env.DataStack.Push(players[index]);
		         	env.ExecuteFromNative(players[index].jc.methods[22]);
		         	playing[index] = 0;
		         	trackIds[index] = -1;
		         	owner.jc.static_fields[65].SetByteArray(playing);
		         	owner.jc.static_fields[67].SetIntArray(trackIds);
		       	}
		     }
		
		}
	}
	
		/// <summary>
		/// Native body for a.a(II)I: pops the two ints and the receiver, then pushes the cell value
		/// that a_a reads.
		/// </summary>
		private sealed class _a_a : Method
		{
			public  _a_a () : base(17)
			{
				this.parameters_real_size = this.parameters_size = 3;
			}
			
			public override void Execute  (Environment env)
			{
				// The second int argument is popped first, so row is the later argument and column
				// the earlier one, which is the order a_a takes them in.
				Int32 row = env.DataStack.PopInt();
				Int32 column = env.DataStack.PopInt();
		    	JavaObject board = env.DataStack.Pop() as JavaObject;
			  	
			  	env.DataStack.Push(a_a(column, row, board, env));
						
			}
		}
		
		/// <summary>
		/// Returns one cell of the int grid stored in field 2 of board, after clamping the
		/// coordinates into range. Example: column 15 and row -3 become column 13 and row 0, so
		/// grid[0][13] is read.
		/// </summary>
		public static int a_a(int column, int row, JavaObject board, Environment env) {
			// The outer test only decides whether any clamping is needed. Inside, column and row
			// are clamped on their own, so one can be pulled in while the other stays as given.
			if (column > 13 || 0 > column || row > 12 || 0 > row) {
				if (column > 13) {
					column = 13;
				}
				else if (0 > column) {
					column = 0;
				}
				if (row > 12) {
					row = 12;
				}
				else if (0 > row) {
					row = 0;
				}
			}
			
			// Field 2 holds an array of rows, each an int array. For the clamped maximum to be
			// readable it needs at least 13 rows of at least 14 columns.
			Object[] rows = board.fields[2].GetObjectArray();
			
			Int32[][] grid = new Int32[rows.Length][];
			for(int i3 = 0; i3 < rows.Length; i3++){
				grid[i3] = (Int32[])rows[i3];
			}
		    return grid[row][column];
		}		
		
		
		/// <summary>
		/// Native body for b.a(ZI)V: plays the sound at soundIndex on one of two channels, or stops
		/// that channel when soundIndex is negative, and keeps the per-channel static arrays in
		/// step.
		/// </summary>
		private sealed class b_a : Method
		{
			public  b_a () : base(17)
			{
				this.parameters_real_size = this.parameters_size = 3;
			}
			
			public override void Execute  (Environment env)
			{
				// The int argument comes off first, then the boolean (as an int), then the
				// receiver. A nonzero channel value selects player 0, and zero selects player 1.
				Int32 soundIndex = env.DataStack.PopInt();
				Int32 channel = env.DataStack.PopInt();
		    	JavaObject owner = env.DataStack.Pop() as JavaObject;
			    
			    Object[] soundObjects = owner.jc.static_fields[64].GetObjectArray();
				 
				JavaObject[] sounds = new JavaObject[soundObjects.Length];
				 for (int i5 = 0; i5 < soundObjects.Length; i5++) {
					 sounds[i5] = soundObjects[i5] as JavaObject;
				 }
				 
				
				Byte[] playing = owner.jc.static_fields[65].GetByteArray();
				Int32[] trackIds = owner.jc.static_fields[67].GetIntArray();
				Byte[] looping = owner.jc.static_fields[68].GetByteArray();
				Byte[] loopFlags = owner.jc.static_fields[14].GetByteArray();
				Int32 volume = owner.jc.static_fields[66].GetInt();
				
				Object[] playerObjects = owner.jc.static_fields[63].GetObjectArray();
				
				JavaObject[] players = new JavaObject[playerObjects.Length];
				for (int i = 0; i < playerObjects.Length; i++) {
					players[i] = playerObjects[i] as JavaObject;
				}
				
				// Stop request: the selected player is stopped through method 22 only if its
				// playing flag is set. Then playing, trackIds and looping for that slot are reset
				// to 0, -1 and 0 and saved, and the method returns.
				if(soundIndex < 0){
					if(channel != 0){
						if (playing[0] != 0) {
				    		env.DataStack.Push(players[0]);
				    		env.ExecuteFromNative(players[0].jc.methods[22]);
				    		playing[0] = 0;
				    		trackIds[0] = -1;
				    		looping[0] = 0;
				    		owner.jc.static_fields[65].SetByteArray(playing);
				    		owner.jc.static_fields[67].SetIntArray(trackIds);
				    		owner.jc.static_fields[68].SetByteArray(looping);
				  		} 
					}else{
						if (playing[1] != 0) {
				    		env.DataStack.Push(players[1]);
				    		env.ExecuteFromNative(players[1].jc.methods[22]);
				    		playing[1] = 0;
				    		trackIds[1] = -1;
				    		looping[1] = 0;
				    		owner.jc.static_fields[65].SetByteArray(playing);
				    		owner.jc.static_fields[67].SetIntArray(trackIds);
				    		owner.jc.static_fields[68].SetByteArray(looping);
				  		} 
					}
					return;	
				}
				
				// Play on player 0 runs whatever the volume is: stop if playing, method 21 with
				// the sound, method 17 with 4 and the volume, then method 16. Each call pushes the
				// receiver before its arguments.
				if(channel != 0){
					if (playing[0] != 0) {
			    		env.DataStack.Push(players[0]);
			    		env.ExecuteFromNative(players[0].jc.methods[22]);
			   		}
			   		// soundIndex must be a valid index into both the sounds array and loopFlags,
			   		// because both are read with it and there is no range check.
			   		env.DataStack.Push(players[0]);
			   		env.DataStack.Push(sounds[soundIndex]);
			   		env.ExecuteFromNative(players[0].jc.methods[21]);
			  		env.DataStack.Push(players[0]);
			  		env.DataStack.Push(4);
			  		env.DataStack.Push(volume);
			  		env.ExecuteFromNative(players[0].jc.methods[17]);
			  		env.DataStack.Push(players[0]);
			  		env.ExecuteFromNative(players[0].jc.methods[16]);
			  		playing[0] = 1;
			  		// The looping state comes from static field 14 for this sound, so the
			  		// mediaAction handler later knows whether to restart this player when event 3
			  		// arrives.
			  		looping[0] = loopFlags[soundIndex];
			  		
			  		trackIds[0] = soundIndex;
			  		owner.jc.static_fields[65].SetByteArray(playing);
			  		owner.jc.static_fields[67].SetIntArray(trackIds);
			  		owner.jc.static_fields[68].SetByteArray(looping);
				}else{
					// Player 1 is only started when the volume is nonzero. At volume 0 the call
					// does nothing, and any sound already playing on player 1 keeps playing.
					if (volume != 0) {
						if (playing[1] != 0) {
				  			env.DataStack.Push(players[1]);
				  			env.ExecuteFromNative(players[1].jc.methods[22]);
						}
						env.DataStack.Push(players[1]);
						env.DataStack.Push(sounds[soundIndex]);
						env.ExecuteFromNative(players[1].jc.methods[21]);
						env.DataStack.Push(players[1]);
						env.DataStack.Push(4);
						env.DataStack.Push(volume);
						env.ExecuteFromNative(players[1].jc.methods[17]);
						env.DataStack.Push(players[1]);
						env.ExecuteFromNative(players[1].jc.methods[16]);
						playing[1] = 1;
						looping[1] = loopFlags[soundIndex];
						
						trackIds[1] = soundIndex;
						owner.jc.static_fields[65].SetByteArray(playing);
						owner.jc.static_fields[67].SetIntArray(trackIds);
						owner.jc.static_fields[68].SetByteArray(looping);
					}
				}
				
			}
		}
		
		/// <summary>
		/// Native body for b.o()V: draws a stage panel with the stage name, counts, two best scores
		/// right-aligned and a grid of small tiles. It reads its inputs from many indexed statics
		/// of the receiver's class.
		/// </summary>
		private sealed class b_o : Method
		{
			public  b_o () : base(2)
			{
				this.parameters_real_size = this.parameters_size = 0;
			}
			
			public override void Execute  (Environment env)
			{	
				
				// The receiver is the only value popped. The board entry at static indices 52 and
				// 23 selects the stage, and that stage value also indexes the NT_ansmove array.
				JavaObject parent=env.DataStack.Pop() as JavaObject;
		    	Object dO = parent.jc.static_fields[34].GetObject();
				JavaObject S_jobj = dO as JavaObject;
				Object[] L_board = parent.jc.static_fields[15].GetObjectArray();
				
				Int32[][] BB_board = new Int32[L_board.Length][];
				for (int i = 0; i < BB_board.Length; i++) {
					BB_board[i] = L_board[i] as Int32[];
				}
				
				Int32 D_idx = parent.jc.static_fields[52].GetInt();
				
				Int32 E_idx = parent.jc.static_fields[23].GetInt();
				
				Int32[] NT_ansmove = parent.fields[25].GetIntArray();
				Object P_jobj = parent.jc.static_fields[61].GetObject();
				JavaObject P = P_jobj as JavaObject;
				Int32 G_xofs = parent.jc.static_fields[4].GetInt();
				Int32 G_yofs = parent.jc.static_fields[1].GetInt();
				
				Object[] AE_sprite = parent.jc.static_fields[62].GetObjectArray();
				
				JavaObject[] AE = new JavaObject[AE_sprite.Length];
				for (int i = 0; i < AE_sprite.Length; i++) {
					AE[i] = AE_sprite[i] as JavaObject;
				}
				
				Object fontObject = parent.jc.static_fields[70].GetObject();
				JavaObject font = fontObject as JavaObject;
				
				Int32[] eringyaimg = parent.jc.static_fields[10].GetIntArray();
				
				// Every drawing step below is inside this try. Any exception, such as a null field
				// or an index out of range, ends the rest of the panel with nothing reported and
				// nothing left on the stack.
				try {
				
				// Method 12 is called on the stage object with the selected board value before its
				// fields 3, 4 and 1 are read, so those fields reflect that value.
				env.DataStack.Push(S_jobj);
		        env.DataStack.Push(BB_board[D_idx][E_idx]);
		        env.ExecuteFromNative(S_jobj.jc.methods[12]);
		        int myBest = S_jobj.fields[3].GetInt();
				int appearCount = S_jobj.fields[4].GetInt();
				Object stageName = S_jobj.fields[1].GetObject();
				
				env.DataStack.Push(parent);
				env.DataStack.Push(10);
				env.DataStack.Push(120 - G_xofs - 7);
				env.DataStack.Push(220);
				env.DataStack.Push(120 + G_xofs + 5);
				env.ExecuteFromNative(parent.jc.methods[34]);
				
				
				/* 岩を動かした数と出現数を比較して桁数調整 */
				Int32 myBestDigits = S_jobj.fields[3].GetInt();
		        // Both best values are reduced below to digit counts for alignment; the original
		        // values are read again when the text is built.
		        Int32 webBestDigits = NT_ansmove[BB_board[D_idx][E_idx]];
	        	Int32 digits = 0;
	        	// Counts decimal digits, capped at five because the loop stops after four
	        	// divisions. Example: 1234 gives 123, 12, 1 and then breaks with digits 3, so the
	        	// count is 4; 7 breaks at once and gives 1.
	        	for (; digits < 4; digits++) {
			       	if (myBestDigits / 10 == 0) {
			               break;
			       	}
			       	myBestDigits /= 10;
			    }
			    myBestDigits = digits + 1;
			    digits = 0;
			    for (; digits < 4;digits++) {
			    	if (webBestDigits / 10 == 0) {
			        	break;
			    	}
			    	webBestDigits /= 10;
			    }
			    webBestDigits = digits + 1;

		    	env.DataStack.Push(P);
		    	env.DataStack.Push(-16777216);
		    	env.ExecuteFromNative(P.jc.methods[34]);
		    	
		    	JavaObject TMP = stageName as JavaObject;
		    	
		    	// The name is copied from field 0 of the Java string and trimmed, so leading or
		    	// trailing spaces do not change the hash that picks the display text.
		    	String c = (new String(TMP.fields[0].GetCharArray())).Trim();
		    	// Uses the Java String.hashCode formula, so these case values match hashes
		    	// computed on the Java side for the same strings.
		    	int hash = hashCode(c);
		    	
		    	TMP = new JavaObject(env.vm.StringClass, c);
		    	char[] nameChars = TMP.fields[0].GetCharArray();
		    	
		    	// Replaces the stage name with fixed display text chosen by hash. Any hash not
		    	// listed makes the drawn name empty, per the default case.
		    	switch(hash){
		    		case 164623775:    c = "1人でます"; break;
		    		case -1410110041:  c = "9人でます"; break;
		    		case 680868628:    c = "あがっていくのです"; break;
		    		case -1471780451:  c = "岩になりましょう"; break;
		    		case -1747213557:  c = "壊せるのです。"; break;
		    		case 78235000:     c = "エリンギャーワープ"; break;
		    		case 1337115811:   c = "空中でも岩にっ！"; break;
		    		case 1428585687:   c = "イノチウムげっと"; break;
		    		case -698998659:   c = "空中では飛べません"; break;
		    		case 1187647828:   c = "爆破→変身"; break;
		    		
		    		case -1436361810:  c = "危険が一杯"; break;
		    		case -482755944:   c = "上下反転"; break;
		    		case 4561689:      c = "爆弾"; break;
		    		case -350368456:   c = "わーぷ"; break;
		    		case 4701827:      c = "矢印"; break;
		    		case 76425160:     c = "ｲﾉﾁｳﾑげっと２"; break;
		    		case 76425161:     c = "ｲﾉﾁｳﾑげっと３"; break;
		    		case -381929249:   c = "胞子を出せ！"; break;
		    		case -140022027:   c = "胞子→爆破"; break;
		    		case 393246551:    c = "連鎖反応"; break;
		    		case 937765858:    c = "変身変身"; break;
		    		
		    		case 1421078574:   c = "次のエリンギャーへ"; break;
		    		case -2032235641:  c = "ｽﾀｰﾄ壊せます"; break;
		    		case -1723874926:  c = "一列ずつ"; break;
		    		case -220542824:   c = "行ったり来たり"; break;
		    		case -1865465440:  c = "あがっていく2"; break;
		    		case 167837362:    c = "避けろ"; break;
		    		case -1848500016:  c = "落下落下"; break;
		    		case 79538262:     c = "みんなで取ると"; break;
		    		
		    		case -900794250:   c = "真下なのに"; break;
		    		case -1169249633:  c = "ｺﾞｰﾙを目指せ"; break;
		    		case 1198329927:   c = "ｲﾉﾁｳﾑは破壊厳禁"; break;
		    		case 4687217:      c = "戻れ"; break;
		    		case -345672399:   c = "かさなりてく"; break;
		    		case -1800750334:  c = "どっからいく？"; break;
		    		case 4561134:      c = "爆！"; break;
		    		case 1742484034:   c = "ﾜｰﾌﾟは壊せます"; break;
		    		
		    		case 4420339:      c = "脱出"; break;
		    		case -481399625:   c = "爆破せよ"; break;
		    		case 4085600:      c = "ほね"; break;
		    		case 999619796:    c = "反転壊れます"; break;
		    		case 1294765548:   c = "変身できます"; break;
		    		case 498199880:    c = "まきょう"; break;
		    		case 1046627473:   c = "全部壊せます"; break;
		    		
		    		case -890581591:   c = "ガッタイガ〜"; break;
		    		case -727382536:   c = "めぐるめく"; break;
		    		case 1549304464:   c = "ワープと反転"; break;
		    		case -2106140802:  c = "ほれほれ"; break;
		    		case 1372578488:   c = "どれだ？！"; break;
		    		case -116563862:   c = "集まれ"; break;
		    		case -389914619:   c = "つりぃ"; break;
		    		case -510569010:   c = "出れない"; break;
		    		
		    		case 797456954:    c = "でていくなよ"; break;
		    		case -272157565:   c = "ミニタワー"; break;
		    		case 199208181:    c = "宝ビル"; break;
		    		case 1328156894:   c = "回る回る"; break;
		    		case -1615040042:  c = "ぐるっと"; break;
		    		case -1900515104:  c = "一列ずつ2"; break;
		    		case 1111783614:   c = "あれやってこれ"; break;
		    		
		    		case 685430460:    c = "天空マンション"; break;
		    		case -365943365:   c = "まだら"; break;
		    		case -890562371:   c = "ガッタイダ〜"; break;
		    		case 169076712:    c = "無重力"; break;
		    		case 4134:         c = "∞"; break;
		    		case -674545417:   c = "どっから？"; break;
		    		case -325097202:   c = "イノチウム！"; break;
		    		
		    		case 4674908:      c = "竜巻"; break;
		    		case 56118453:     c = "跳ね橋"; break;
		    		case 1480370726:   c = "トリプル"; break;
		    		case 1051744832:   c = "スライド"; break;
		    		case 1040662615:   c = "スマイル"; break;
		    		case 196339540:    c = "あみだくじ"; break;
		    		case -1942179707:  c = "左から右へ"; break;
		    		case 1857851756:   c = "縦横無尽"; break;
		    		
		    		case 549138943:    c = "往路と復路"; break;
		    		case -829746785:   c = "爆発でしょ？"; break;
		    		case -716783511:   c = "守ってます"; break;
		    		case 4530573:      c = "潜る"; break;
		    		case -111652005:   c = "十字架"; break;
		    		case -692654531:   c = "鉄壁の針？"; break;
		    		case 189590266:    c = "ピンボール"; break;
		    		case 1742589886:   c = "どこにする？"; break;
		    		case 1024711200:   c = "シンクロ！"; break;
		    		
		    		case 1807623305:   c = "ピンボール２"; break;
		    		case -1794269780:  c = "かさねてね"; break;
		    		case 467259029:    c = "とおまわり"; break;
		    		case 476145907:    c = "こうさてん"; break;
		    		case 204321637:    c = "下から上へ"; break;
		    	
		    		case -1859396983:  c = "どう行くの？"; break;
		    		case 4149:         c = "＊"; break;
		    		case 78:           c = "N"; break;
		    		case -1945406351:  c = "うずしお"; break;
		    		case 5919088:      c = "ﾁｪｽﾄ"; break;
		    		case -180763976:   c = "一直線"; break;
		    		case -1958846951:  c = "一念発起"; break;
		    		
		    		case 951869626:    c = "右肩上がり"; break;
		    		case -194780409:   c = "救出劇"; break;
		    		case 4213851:      c = "愛情"; break;
		    		case 624581639:    c = "刹那の指先"; break;
		    		default:           c = ""; break;
		    		}
		    		
		    	TMP = new JavaObject(env.vm.StringClass, c);
		    	
		    	env.DataStack.Push(P);
		    	env.DataStack.Push(TMP);
		    	// Centers on x = 120 using the trimmed name before replacement, as ((length >> 1)
		    	// * G_xofs) >> 1. Example: length 8 and G_xofs 12 give (4 * 12) >> 1 = 24, so x is
		    	// 96.
		    	env.DataStack.Push(120 - ((nameChars.Length >> 1) * G_xofs >> 1));
		    	env.DataStack.Push(118);
		    	env.ExecuteFromNative(P.jc.methods[19]); /* drawString */
				
				c = "出現数：" + appearCount;
					    	
				TMP = new JavaObject(env.vm.StringClass, c);
				
				env.DataStack.Push(P);
		    	env.DataStack.Push(TMP);
		    	env.DataStack.Push(140);
		    	env.DataStack.Push(125 + (G_xofs + G_xofs) - 2);
		    	env.ExecuteFromNative(P.jc.methods[19]); /* drawString */
				
				c = "MyBest  ";
				
				TMP = new JavaObject(env.vm.StringClass, c);
				env.DataStack.Push(P);
		    	env.DataStack.Push(TMP);
		    	env.DataStack.Push(140);
		    	env.DataStack.Push(125 + G_xofs * 3 - 2);
		    	env.ExecuteFromNative(P.jc.methods[19]); /* drawString */
				
				
				c = "MyBest  ";
				
				TMP = new JavaObject(env.vm.StringClass, c);
				
				// Method 20 on the font object takes a string and leaves its width on the stack,
				// which is popped straight after; the push order is the font, then the string.
				env.DataStack.Push(font);
		    	env.DataStack.Push(TMP);
		    	env.ExecuteFromNative(font.jc.methods[20]); /* length */
		    	int labelWidth = env.DataStack.PopInt();
				
				
				c = "0";
				
				TMP = new JavaObject(env.vm.StringClass, c);
				env.DataStack.Push(font); 
		    	env.DataStack.Push(TMP);
		    	env.ExecuteFromNative(font.jc.methods[20]); /* length */
		    	int digitWidth = env.DataStack.PopInt();

				// Right-aligns values of up to four digits after the label. Example: a best of 7
				// has one digit, so three digit widths of padding go before it; a five-digit value
				// gets -1 widths and moves left by one digit.
				int x = 140 + labelWidth + digitWidth * (4 - myBestDigits);
				

				
				c = myBest + "p";
				
				TMP = new JavaObject(env.vm.StringClass, c);
				env.DataStack.Push(P); 
		    	env.DataStack.Push(TMP);
		    	env.DataStack.Push(x);
		    	env.DataStack.Push(125 + G_xofs * 3 - 2);
		    	env.ExecuteFromNative(P.jc.methods[19]); /* drawString */
		    	
    			c = "WebBest ";
				
				TMP = new JavaObject(env.vm.StringClass, c);
				
				env.DataStack.Push(P);
		    	env.DataStack.Push(TMP);
		    	env.DataStack.Push(140);
		    	env.DataStack.Push(125 + (G_xofs << 2) - 2);
		    	env.ExecuteFromNative(P.jc.methods[19]); /* drawString */
				
				c = "WebBest ";
				
				TMP = new JavaObject(env.vm.StringClass, c);
				
				env.DataStack.Push(font);
		    	env.DataStack.Push(TMP);
		    	env.ExecuteFromNative(font.jc.methods[20]); /* length */
		    	labelWidth = env.DataStack.PopInt();
				
				c = "0";
				
				TMP = new JavaObject(env.vm.StringClass, c);
				env.DataStack.Push(font); 
		    	env.DataStack.Push(TMP);
		    	env.ExecuteFromNative(font.jc.methods[20]); /* length */
		    	digitWidth = env.DataStack.PopInt();

				// Same alignment for the web best, using the label width of "WebBest " and the
				// digit count worked out earlier.
				x = 140 + labelWidth + digitWidth * (4 - webBestDigits);
				
				c = NT_ansmove[BB_board[D_idx][E_idx]] + "p";
				
				TMP = new JavaObject(env.vm.StringClass, c);
				env.DataStack.Push(P); 
		    	env.DataStack.Push(TMP);
		    	env.DataStack.Push(x);
		    	env.DataStack.Push(125 + (G_xofs << 2) - 2);
		    	env.ExecuteFromNative(P.jc.methods[19]); /* drawString */
				
				env.DataStack.Push(P);
		    	env.DataStack.Push(-16777216);
		    	env.ExecuteFromNative(P.jc.methods[34]);
		    	
		    	env.DataStack.Push(P);
		    	env.DataStack.Push(15);
		    	env.DataStack.Push(125);
		    	env.DataStack.Push(120);
		    	env.DataStack.Push(110);
		    	env.ExecuteFromNative(P.jc.methods[24]); /* drawLine */
				

				/* BGイノチウム */
		    	for (int row = 0;row < 12;row++) {
			        // Covers 12 rows by 13 columns, and a_a is read at the index plus one. So grid
			        // rows 1 to 12 and columns 1 to 13 are drawn, and a_a never needs to clamp
			        // here.
			        for (int column = 0;column < 13;column++) {
			            // Cells holding 1 are skipped. Every other value indexes eringyaimg to
			            // pick a 10-by-10 tile.
			            int cell = a_a(column+1, row+1, S_jobj, env);
			            if(cell != 1){
			            	env.DataStack.Push(P);
					    	env.DataStack.Push(AE[10]);
					    	env.DataStack.Push(column*10+15);
					    	env.DataStack.Push(row*10+G_yofs+125);
					    	// The tile sheet is read as six tiles per row. Example: an image index
					    	// of 8 gives source x = 8 % 6 * 10 = 20 and y = 8 / 6 * 10 = 10.
					    	env.DataStack.Push(eringyaimg[cell]%6*10);
					    	env.DataStack.Push(eringyaimg[cell]/6*10);
					    	env.DataStack.Push(10);
					    	env.DataStack.Push(10);
					    	env.ExecuteFromNative(P.jc.methods[31]); /* drawImage */
			            }
			        }
		    	}
		    	
			   } catch(Exception) {
		    }		
						
			}
		}
	
		/// <summary>
		/// Native body for b.r()Z: sets flags for rows whose score passes a threshold, may replace
		/// two message tables with fixed text, and pushes 1 when at least one flag was newly set,
		/// else 0.
		/// </summary>
		private sealed class b_r : Method
		{
			public  b_r () : base(10)
			{
				this.parameters_real_size = this.parameters_size = 0;
			}
			
			public override void Execute  (Environment env)
			{
				env.current.locals[0].GetObject();
				Int32[] HT_score = env.current.method.jc.static_fields[51].GetIntArray();
				Object[] BB_board = env.current.method.jc.static_fields[15].GetObjectArray();
				
				// Only the first six board rows are copied, so static field 15 must hold at least
				// six entries.
				Int32[][] J_board = new Int32[6][];
				for (int i = 0; i < J_board.Length; i++) {
						J_board[i] = BB_board[i] as Int32[];
				}
				Byte[] AC_rare = env.current.method.jc.static_fields[16].GetByteArray();
				
				Int32 newlyMarked = 0;
				Object[] QX_mes = env.current.method.jc.static_fields[18].GetObjectArray();
				Object[] EB_selecttxt = env.current.method.jc.static_fields[19].GetObjectArray();
				
				// Checks j from 0 to 4 against 60 percent of row j's length, in integer math.
				// Example: a row of 25 gives 25 * 6 / 10 = 15, so a score of 16 passes. A flag
				// already equal to 1 is not counted again.
				for (int j = 0; j < 5; j++) {
					   if (HT_score[j] > (J_board[j].Length * 6) / 10 && j != 5 && AC_rare[j+1] != 1) {
					       newlyMarked = 1;
					       AC_rare[j+1] = 1;
					   }
				}
				env.current.method.jc.static_fields[16].SetByteArray(AC_rare);
				
				JavaObject[] JC_mesS;
				String[] stringst;
				
				// text carries over between entries. An entry whose hash is unknown gets the
				// previous entry's replacement text, or a single space before the first match.
				char[] text = " ".ToCharArray();
				
				JavaObject mes = QX_mes[0] as JavaObject;
				Int32 mesn = mes.fields[2].GetInt();
				
				// The tables are only rewritten when field 2 of the first message object equals
				// 20. Otherwise both statics keep their existing strings.
				if(mesn == 20){
					JC_mesS = new JavaObject[QX_mes.Length];
					stringst = new String[QX_mes.Length];
					for(int i = 0; i < QX_mes.Length; i++){
	    	        	JC_mesS[i] = QX_mes[i] as JavaObject;
	    	        	stringst[i] = new String( JC_mesS[i].fields[0].GetCharArray());
	    	        	int hash = hashCode(stringst[i]);
						
						// Each Java string is hashed with hashCode, and the matching fixed text
						// replaces it. A new Java string object is created and stored in place of
						// the old one.
						text = GetMessageText(hash, text);
						stringst[i] = new String(text);
						JC_mesS[i] = new JavaObject(env.vm.StringClass, stringst[i]);
			    	}
					env.current.method.jc.static_fields[18].SetObjectArray(JC_mesS);
					
					JC_mesS = new JavaObject[EB_selecttxt.Length];
					stringst = new String[EB_selecttxt.Length];
			        for(int i = 0; i < EB_selecttxt.Length; i++){
		    	        	JC_mesS[i] = EB_selecttxt[i] as JavaObject;
		    	        	stringst[i] = new String( JC_mesS[i].fields[0].GetCharArray());
		    	        	int hash = hashCode(stringst[i]);
				    	
				    	text = GetMessageText(hash, text);
				    	stringst[i] = new String(text);
				    	JC_mesS[i] = new JavaObject(env.vm.StringClass, stringst[i]);
			    	}
			    	env.current.method.jc.static_fields[19].SetObjectArray(JC_mesS);
				}
					
				// Pushed as the Z result, so the Java caller sees true only if at least one flag
				// changed during this call.
				env.DataStack.Push(newlyMarked);
			}
		}
		
		/// <summary>
		/// Returns fixed text for a known hash, or current unchanged, which lets callers keep the
		/// last text for entries they do not recognize.
		/// </summary>
		private static char[] GetMessageText(int hash, char[] current)
		{
			switch(hash){
		   	case -1292696012: return "このゲームのあらすじ".ToCharArray();
		   	case -474939195: return "エリー".ToCharArray();
		   	case 324923550: return "ここはどこだエリー".ToCharArray();
		   	case -1071377869: return "あっ！あそこに出口があるエリー".ToCharArray();
		   	case 177376783: return "早く脱出するエリー".ToCharArray();
		   	case -837149022: return "このゲームの目的".ToCharArray();
		   	case -667806804: return "\u3000ゲームが始まるとエリンギャーが歩き".ToCharArray();
		   	case -630994763: return "始めます。プレイヤーはエリンギャーに".ToCharArray();
		   	case -1069908570: return "４つの魔法をかける事ができます。".ToCharArray();
		   	case -94722785: return "\u3000画面内にあるイノチウムを全て取り、".ToCharArray();
		   	case 1464011330: return "エリンギャーを脱出させてください".ToCharArray();
		   	case 1548303489: return "ゲーム中の操作方法".ToCharArray();
		   	case 1469216737: return "カーソルキー\u3000：\u3000カーソルの移動".ToCharArray();
		   	case 1270944906: return "決定キー\u3000\u3000\u3000：\u3000魔法の発動".ToCharArray();
		   	case -1672253753: return "ソフトキー１\u3000：\u3000魔法の変更".ToCharArray();
		   	case 1092026787: return "ソフトキー２\u3000：\u3000メニュー表示".ToCharArray();
		   	case -80655678: return "ショートカットボタン".ToCharArray();
		   	case 1257877767: return "１ボタン\u3000\u3000：\u3000魔法「岩になれ！」".ToCharArray();
		   	case 1041571382: return "２ボタン\u3000\u3000：\u3000魔法「爆発しろ！」".ToCharArray();
		   	case 1302545785: return "３ボタン\u3000\u3000：\u3000魔法「跳ねさせろ！」".ToCharArray();
		   	case 872234612: return "４ボタン\u3000\u3000：\u3000魔法「胞子を出せ！」".ToCharArray();
		   	case -794499474: return "０ボタン\u3000\u3000：\u3000エリンギャー高速移動".ToCharArray();
		   	
		   	case 647891191: return "魔法の種類と効果".ToCharArray();
		   	case -357401969: return "\u3000\u3000\u3000\u3000\u3000魔法「岩になれ！」".ToCharArray();
		   	case 862043112: return "対象のエリンギャーを岩に変身させます。".ToCharArray();
		   	case 850865183: return "エリンギャーは一段の段差まで登れます。".ToCharArray();
		   	case 1609968573: return "\u3000\u3000\u3000\u3000\u3000魔法「爆発しろ！」".ToCharArray();
		   	case -2091837900: return "対象のエリンギャー一体を爆発させます。".ToCharArray();
		   	case -1537566021: return "四方の障害物を破壊することができます。".ToCharArray();
		   	case 345918847: return "\u3000\u3000\u3000\u3000\u3000魔法「跳ねさせろ！」".ToCharArray();
		   	case 660767199: return "２つ上にワープできます。".ToCharArray();
		   	case -1637047090: return "エリンギャワープに変身させます。".ToCharArray();
		   	case -1809873223: return "\u3000\u3000\u3000\u3000\u3000魔法「胞子を出せ！」".ToCharArray();
		   	case 2101046527: return "対象のエリンギャーの周囲を岩にします。".ToCharArray();
		   	case -1574757474: return "ＤＸステージ限定です。".ToCharArray();
		   	
		   	case 1925122687: return "障害物の説明その１".ToCharArray();
		   	case 658533106: return "\u3000\u3000\u3000\u3000\u3000外壁".ToCharArray();
		   	case 1378376067: return "壊れない壁です。".ToCharArray();
		   	case 1379671754: return "\u3000\u3000\u3000\u3000\u3000ひび壁".ToCharArray();
		   	case 1073017638: return "爆発で壊れる壁です。".ToCharArray();
		   	case 1473574499: return "あとは外壁と一緒です。".ToCharArray();
		   	case 1945432188: return "\u3000\u3000\u3000\u3000\u3000エリンギャーの岩".ToCharArray();
		   	case -794992713: return "エリンギャーが変身した岩です。".ToCharArray();
		   	case -1265918079: return "一段までならよじ登れたりします。".ToCharArray();
		   	case 2036973586: return "中に埋もれても大丈夫です。".ToCharArray();
		   	
		   	case 1925122688: return "障害物の説明その２".ToCharArray();
		   	case 2057159344: return "\u3000\u3000\u3000\u3000\u3000スタートの家".ToCharArray();
		   	case -205724615: return "ここからエリンギャーたちが出ます。".ToCharArray();
		   	case 1206241088: return "爆発で壊れちゃいます。もろいです。".ToCharArray();
		   	case 691262612: return "\u3000\u3000\u3000\u3000\u3000ゴールの家".ToCharArray();
		   	case -1682681757: return "ここにエリンギャーたちが入ります。".ToCharArray();
		   	case -863927841: return "爆発で壊れません。頑丈です。".ToCharArray();
		   	case 1786769089: return "\u3000\u3000\u3000\u3000\u3000イノチウム".ToCharArray();
		   	case 1452378585: return "ロマン輝く宝石です。".ToCharArray();
		   	case -1218378425: return "全部取らないと帰れません。".ToCharArray();
		   	
		   	case 1925122689: return "障害物の説明その３".ToCharArray();
		   	case 658353741: return "\u3000\u3000\u3000\u3000\u3000ハリ".ToCharArray();
		   	case -1669568337: return "先のとがったイガイガです。".ToCharArray();
		   	case 813657921: return "ささると痛いです。死んじゃいます。".ToCharArray();
		   	case 2050574873: return "\u3000\u3000\u3000\u3000\u3000エリンギャワープ".ToCharArray();
		   	case -1918960755: return "エリンギャーが２つ上にワープします。".ToCharArray();
		   	case 2048270656: return "空中では素通りします。".ToCharArray();
		   	case 2124111010: return "\u3000\u3000\u3000\u3000\u3000普通のワープ".ToCharArray();
		   	case 758221763: return "もう１つのワープマスにワープします。".ToCharArray();
		   	case -1405397557: return "何が普通かはわかりません。".ToCharArray();
		   	
		   	case 1925122690: return "障害物の説明その４".ToCharArray();
		   	case 1601616753: return "\u3000\u3000\u3000\u3000\u3000上下反転パネル".ToCharArray();
		   	case -27303347: return "乗ると世界が反転します。".ToCharArray();
		   	case 126403554: return "もう一回乗ると戻ります。不思議です。".ToCharArray();
		   	case -1525459775: return "\u3000\u3000\u3000\u3000\u3000一方通行".ToCharArray();
		   	case 1541659011: return "強制的に３マス移動。".ToCharArray();
		   	case 1849929800: return "移動中でも魔法は効きます。".ToCharArray();
		   	case 658902900: return "\u3000\u3000\u3000\u3000\u3000爆弾".ToCharArray();
		   	case -1457213947: return "エリンギャーの爆発で誘発します。".ToCharArray();
		   	case 37699209: return "危険です。大爆発です。".ToCharArray();
		   	
		   	case 1925122691: return "障害物の説明その５".ToCharArray();
		   	case 1772867507: return "\u3000\u3000\u3000\u3000\u3000青イノチウム".ToCharArray();
		   	case -1199345664: return "イノチウムの色違い。".ToCharArray();
		   	case -427437016: return "全部取ると、イイコトあるよ！".ToCharArray();
		   	case 32: return " ".ToCharArray();
		   	
		   	case 1328072820: return "\u3000チュートリアルその１_「エリンギャパズルとは？」".ToCharArray();
		   	case 1910389359: return "スタート地点から出てくるエリンギャーを・・・".ToCharArray();
		   	case 968068941: return "ゴール地点まで誘導するゲームです。".ToCharArray();
		   	case 1354132803: return "まずはエリンギャーの動きをよく見ていてください。_決定キーを押すとスタートします。".ToCharArray();
		   	case 2048637404: return "この時点でステージクリアです。_これだけだと何をしていいのかわかりませんよね？_次のステージで操作方法を説明します。".ToCharArray();
		   	
		   	case 1826367148: return "\u3000チュートリアルその２_「プレイヤーの操作方法」".ToCharArray();
		   	case 1123314894: return "道の真ん中に壁がありますね。_このままではここを通ることができません。".ToCharArray();
		   	case -2045445899: return "エリンギャーは１段の段差までならよじ登ることができます。_ですからこの場合は・・・。".ToCharArray();
		   	case -925473980: return "先ほどのチュートリアルで気づいたかもしれませんが一体だけ頭上にカーソルがあるエリンギャーがいます。 →".ToCharArray();
		   	case 376705609: return "このゲームではエリンギャーに魔法をかけることができます。_決定キーを押すことで発動します。_選択されている魔法は黄色い枠で囲まれています。(現在は「岩になれ」)".ToCharArray();
		   	case -934043682: return "このようにプレイヤーはエリンギャーに魔法をかけながらエリンギャーをゴール地点に導きます。".ToCharArray();
		   	
		   	case 717483741: return "\u3000チュートリアルその３_「プレイヤーの操作方法その２」".ToCharArray();
		   	case -1182265739: return "今回は別の魔法を使用してみましょう。_画面中央に一つだけ違うブロックがありますね？".ToCharArray();
		   	case 383363107: return "魔法「爆発しろ」を選択して、ある地点で発動してみてください。".ToCharArray();
		   	case -1540140330: return "エリンギャーにかけられる魔法は一つではありません。_魔法はソフトキー１で変更することができます。".ToCharArray();
		   	case -549654141: return "そろそろコツを掴みましたか？_次が最後の操作説明です。".ToCharArray();
		   	
		   	case -1292619139: return "\u3000チュートリアルその４_「プレイヤーの操作方法その３」".ToCharArray();
		   	case -113520337: return "魔法「跳ねさせろ！」を使ってゴール地点を目指してください。".ToCharArray();
		   	case 263045607: return "ゲームの操作説明は以上です。_次が最後のチュートリアルです。".ToCharArray();
		   	
		   	case -2057798567: return "\u3000チュートリアルその５_「イノチウムについて」".ToCharArray();
		   	case 1512187891: return "画面両端にある赤い宝石をイノチウムといいます。".ToCharArray();
		   	case 2121795242: return "これを全て取らないとゴールできません。_イノチウムを全部取ってからゴールしてください。".ToCharArray();
		   	case 148117870: return "以上でチュートリアルを終了します。_それでは引き続き、本編をお楽しみください。".ToCharArray();
		   	default: return current;
		   	}
		}
		
		/// <summary>
		/// Native body for CGameScene.SortObject: shell-sorts the scene's object list into drawing
		/// order and stores the list back in the static it came from.
		/// </summary>
		private sealed class SortObject : Method
		{
			public  SortObject () : base(2) 
			{
				this.parameters_real_size = this.parameters_size = 1;
			}
			
			public override void Execute  (Environment env)
			{
				JavaObject this_ = env.DataStack.Pop() as JavaObject;
				
				Int32 h;
   				 JavaObject order_tmp;
    			// An instance of the class in constant 2 is created only to reach that class's
    			// static field 1, which holds the object list.
    			JavaObject gOb = new JavaObject(this_.jc.constants[2].GetObject() as JavaClass);

				JavaObject objectList = gOb.jc.static_fields[1].GetObject() as JavaObject;
				Object[] elements = objectList.fields[0].GetObjectArray();
				 
				JavaObject[] objects = new JavaObject[elements.Length];
				 for (int i = 0; i < elements.Length; i++) {
					 objects[i] = elements[i] as JavaObject;
				 }
				// size counts the non-null entries, and the sort then works on indices 0 to len-1.
				// Any non-null entry beyond that range is left where it is.
				int len = size(objects);
  				
				// The gap starts at half the count and halves down to 1. Example: 7 objects sort
				// with gaps 3 and then 1, and the last pass with gap 1 is a plain insertion sort.
				for (h = len/2; h > 0; h /= 2) {  
				    for (int j = h; j < len; j++) {  
				      int i = j-h;  
				      for (; i >= 0;) {  
				      	
				      	int y = GetSortPosY(objects[i]);
				          int nextY = GetSortPosY(objects[i + h]);

				          int x = GetSortPosX(objects[i]);
				          int nextX = GetSortPosX(objects[i + h]);
				          
				          // A pair is in order when its y is smaller, or when y is equal and x is
				          // larger. So the list runs by ascending y and, on equal y, by descending
				          // x. Equal x and y still swap.
				          if (y < nextY || (y == nextY && x > nextX)) {
				          	break;
				          }
				          order_tmp = objects[i];
				          objects[i] = objects[i + h];
				          objects[i+h] = order_tmp;  
				          i -= h;  
				      }  
				  }
				}
				// Writes the sorted array into the list and stores the list again, so later
				// DrawObject calls walk it in this order.
				objectList.fields[0].SetObjectArray(objects);
				gOb.jc.static_fields[1].SetObject(objectList);
			}
			 
		}
		
		
		
		/// <summary>
		/// Returns the sign of the cross product for point (x, y) against the directed line from
		/// (x0, y0) to (x1, y1): 1, -1 or 0 on the line. Example: point (0, 1) against (0, 0) to
		/// (1, 0) gives 1.
		/// </summary>
		public static int GetSide(int x, int y, int x0, int y0, int x1, int y1){
	    	
	    		// The expression equals twice the signed area of the triangle formed by the three
	    		// points, so only its sign is used.
	    		int        val = x * (y0 - y1) + x0 * (y1 - y) + x1 * (y - y0);
	    		if (val > 0) {
	    			return 1;
	    		}
	    		if (val < 0) {
	    			return -1;
	    		}
	    		return 0;
	    	}
	    	
	    	/// <summary>
	    	/// Counts non-null entries anywhere in the array, not the length of a leading non-null
	    	/// run.
	    	/// </summary>
	    	public static int size(JavaObject[] jobj) {
				int num = 0; 
				for (int i = 0; i < jobj.Length; i++) {
					if ((jobj[i] != null)) {
						num++;
					}
				}
				return num;
			}
			
	    	/// <summary>
	    	/// Reads element 0 of field 17 as a fixed-point value and rounds it to a whole number
	    	/// with toInt.
	    	/// </summary>
	    	public static int GetSortPosX(JavaObject jobj) {
				return toInt(jobj.fields[17].GetIntArray()[0]);
			}
			
			/// <summary>
			/// Picks the y used for sorting. Kind 99 returns 240 when field 30 is 1, or else a
			/// rounded position plus static field 2 plus 10. Kinds 0 and 8 sit 30 higher than their
			/// image y, and all other kinds use the image y as it is.
			/// </summary>
			public static int GetSortPosY(JavaObject jobj) {
				int card_num = jobj.fields[3].GetInt();
				int img_y = jobj.fields[20].GetInt(); /* start_img_y */
				if (card_num == 99) {
					if ((jobj.fields[30].GetInt() == 1)) {
						return 240;
					} else {
						return toInt((jobj.fields[22].GetIntArray())[1]) + (jobj.jc.static_fields[2].GetInt()/* jumpdown */ + 10);
					}
				} else if (card_num == 0 || card_num == 8) {
						return img_y - 30;
				} else {
						return img_y;
				}
			}
		
			/// <summary>
			/// Converts 20.12 fixed point to an int, rounding half away from zero. Example: 6144
			/// (1.5) becomes (6144 + 2048) &gt;&gt; 12 = 2, and -6144 becomes -2.
			/// </summary>
			public static int toInt(int i) {
	        	if (i < 0) {
	        		return -(round(-i, 0) >> 12);
	        	} else {
	        		return round(i, 0) >> 12;
	        	}
			}
			
	    	/// <summary>
	    	/// Shifts into 20.12 fixed point. Values of magnitude 524288 or more no longer fit in
	    	/// 32 bits.
	    	/// </summary>
	    	public static int toFp(int i) {
	    		return i << 12;
	    	}
	    	
	    	/// <summary>
	    	/// Java String.hashCode: h = 31 * h + c over each char. Example: "ab" gives 97 * 31 +
	    	/// 98 = 3105.
	    	/// </summary>
	    	public static int hashCode(String s) {
	    		int h = 0;
	    		for (int i = 0; i < s.Length; i++) {
	    			h = 31 * h + s[i];
	    		}
	    		return h;
	    	}
	    	   
	    	/// <summary>
	    	/// Adds half a unit of the given decimal place, in fixed point, away from zero. With j
	    	/// = 0, l is 10, and div(5 &lt;&lt; 12, 10 &lt;&lt; 12) returns 20480 / 10 = 2048,
	    	/// which is 0.5.
	    	/// </summary>
	    	public static int round(int i, int j) {
				int l = 10;
            	for (int k = 0; k < j; k++) {
            		l *= 10;
            	}
            	l = div(toFp(5), toFp(l));

            	if (i < 0) {
            		l = - l;
            	}
            	return i + l;
			}
			
		    /// <summary>
		    /// Fixed-point division returning a 20.12 result. It takes the shortcuts below first,
		    /// then divides the magnitudes with the sign applied at the end.
		    /// </summary>
		    public static int div(int i, int j) {
		    	bool flag = false;
				int offset = 12;
				
				// 4096 is one in this format, so dividing by it returns i unchanged.
				if (j == 4096 /* ONE */) {
					return i;
				}
                // A divisor with no fraction bits is a whole number, so plain integer division by
                // that number gives the fixed-point result. Example: div(12288, 8192) is 12288 / 2
                // = 6144.
                if ((j & 4095) == 0) {
                	return i / (j >> offset);
                }

                if (((i < 0) && (j > 0)) || ((i > 0) && (j < 0))) {
                	flag = true;
                }

				if ( i < 0 ){
					i = -i;
				}
				if ( j < 0 ){
					j = -j;
				}
				
				// - binds tighter than <<, so the limit is 1 << (31 - offset), which starts at
				// 524288. Both values are halved together and offset lowered until i << offset can
				// no longer overflow.
				while(max(i, j) >= 1 << 31 - offset){
					i >>= 1;
					j >>= 1;
					offset--;
				}
				
				// Example with offset still 12: div(4096, 6144) gives (4096 << 12) / 6144 = 2730,
				// which is about 0.667. Shifting by 12 - offset = 0 leaves it as is.
				int res = i << offset;
				res = res / j;
				res = res << 12 - offset;
				if (!flag) {
					return res;
				}
				return -res;
			}
		    
		   
		   public static int max(int i, int j)
		   {
				if (i < j)
				{
					return j;
				}
				return i;
		   }
		
			/// <summary>
			/// Fixed-point multiplication returning a 20.12 result. If either side is a whole
			/// number, it scales the other directly; otherwise it splits both into whole and
			/// fraction parts.
			/// </summary>
			public static int mul(int i, int j) {
        	bool flag = false;
			int offset = 12;
			int lmask = 4095; // 0xfff
			
                // A value with no fraction bits is a whole number, so only the other operand needs
                // scaling. Example: mul(8192, 6144) is 2 * 6144 = 12288.
                if ((i & lmask) == 0) {
                  return (i >> offset) * j;
                }
                if ((j & lmask) == 0) {
                  return i * (j >> offset);
                }

               
                if (((i < 0) && (j > 0)) || ((i > 0) && (j < 0))) {
                	flag = true;
                }

				if ( i < 0 ){
					i = -i;
				}
				if ( j < 0 ){
					j = -j;
				}
				
				// Same rescaling as div, but lmask is also narrowed so the fraction part keeps
				// matching the reduced offset.
				while(max(i, j) >= 1 << 31 - offset){
					i >>= 1;
					j >>= 1;
					lmask >>= 1;
					offset--;
				}
				
				// Builds the product from parts. Example: 6144 * 6144 (1.5 * 1.5) gives 4096 from
				// the whole parts plus 1024, 2048 and 2048 from the fraction terms, which is 9216,
				// or 2.25.
				int res = (i >> offset) * (j >> offset) << offset;
				int mul2 = (i & lmask) * (j & lmask) >> offset;
				mul2 += (i & ~lmask) * (j & lmask) >> offset;
				res = res + mul2 + ((i & lmask) * (j & ~lmask) >> offset) << 12 - offset;

				// After signs are removed the product cannot be negative, so a negative res means
				// it wrapped, and it is reported as an ArithmeticException.
				if (res < 0) {
					throw new System.ArithmeticException("Overflow");
				}
				if (!flag) {
					return res;
				}
				return -res;
    		}
    		
    		
    		/// <summary>
    		/// Native body for CPlayer.CollisionPlayer: tests the player's four corners against
    		/// each nearby card's quadrilateral and updates the hit counters and flags. It returns
    		/// early once a second card has been hit.
    		/// </summary>
    		private sealed class CollsionPlayer : Method
		{
			public  CollsionPlayer () : base(2)
			{
				this.parameters_real_size = this.parameters_size = 3;
			}
			
			public override void Execute  (Environment env)
			{
				// The y argument is popped before x, then the receiver.
				Int32 posY = env.DataStack.PopInt();
				Int32 posX = env.DataStack.PopInt();
				JavaObject player = env.DataStack.Pop() as JavaObject;
			   	int corner;
			    int h;
			    int i = 0, j = 0, k = 0; 
			    bool hit;
			    
			    // Field 16 is read as two rows of corner offsets: row 0 holds x offsets and row 1
			    // holds y offsets for corners 0 to 3. Each card's own field 16 has the same
			    // layout.
			    Object cO_outX = player.fields[16].GetObjectArray();
			    
				Int32[][] addX = cO_outX as Int32[][];
				Int32[][] aL;
			   	Int32[] cO_cnt = player.fields[41].GetIntArray();
			   	cO_outX = player.fields[42].GetObjectArray();			   	
			   	Byte[][] cornerHits = (Byte[][]) cO_outX;
        	
			   	Byte[] cO_rare = player.fields[43].GetByteArray();
			   	Int32[] cO_mycnt = player.fields[40].GetIntArray();
			   		
			   	// These instances are created only to reach class statics. The card list comes
			   	// from static field 1 of the class in constant 323.
			   	JavaObject egg1 = new JavaObject(player.jc.constants[323].GetObject() as JavaClass);
			   	JavaObject egg2 = new JavaObject(player.jc.constants[104].GetObject() as JavaClass);
			   	JavaObject tmp = new JavaObject(player.jc.constants[2].GetObject() as JavaClass);

			   	JavaObject cardList = egg1.jc.static_fields[1].GetObject() as JavaObject;
			   	Object[] elements = cardList.fields[0].GetObjectArray();
			   
			   	JavaObject[] cards = new JavaObject[elements.Length];
				 for (int i12 = 0; i12 < elements.Length; i12++) {
					 cards[i12] = elements[i12] as JavaObject;
				 }
				
				int count = size(cards);
				int hitCount = 0;
			   	
			    for (h = 0; h < count; h++) {
			    	// The comparison reads static field 14 from tmp's class. tmp starts as the
			    	// constant 2 instance and is replaced by each card processed, so later checks
			    	// read that card's class.
			    	if(cards[h].fields[3].GetInt() == tmp.jc.static_fields[14].GetInt()) continue;
			    		tmp = cards[h];
			    		i = toInt(tmp.fields[17].GetIntArray()[0]);
			    		j = toInt(tmp.fields[17].GetIntArray()[1]);
			    		k = 0;
			    		hit = false;
			        
			        	cO_outX = tmp.fields[16].GetObjectArray();
			        	aL =  cO_outX as Int32[][];
			                		
						// Cards whose centre is more than 55 away are skipped. Example: offsets of
						// 30 and 40 give 2500, which is within 3025, while offsets of 40 and 40
						// give 3200 and are skipped.
						int reach = 55;
	        			int distanceSquared = ((posX - i)*(posX - i) + (posY - j)*(posY - j));
						if (distanceSquared <= reach*reach){						
						int cardcn = tmp.fields[3].GetInt();
						
						// A corner counts as inside when GetSide is non-negative for all four
						// edges, 0 to 1, 1 to 2, 2 to 3 and 3 to 0. This assumes the card's
						// corners wind in a consistent direction, and points on an edge count as
						// inside.
						for (corner = 0; corner < 4; corner++) {
			                if (GetSide(posX+addX[0][corner], posY+addX[1][corner], i+aL[0][0],j+aL[1][0],i+aL[0][1],j+aL[1][1]) >= 0) {
			                    if (GetSide(posX+addX[0][corner], posY+addX[1][corner], i+aL[0][1],j+aL[1][1],i+aL[0][2],j+aL[1][2]) >= 0) {
			                        if (GetSide(posX+addX[0][corner], posY+addX[1][corner], i+aL[0][2],j+aL[1][2],i+aL[0][3],j+aL[1][3]) >= 0) {
			                            if (GetSide(posX+addX[0][corner], posY+addX[1][corner], i+aL[0][3],j+aL[1][3],i+aL[0][0],j+aL[1][0]) >= 0) {
			                                cO_cnt[cardcn]++;
			                                player.fields[41].SetIntArray(cO_cnt);
			                                
			                                k++;
			                                cO_rare[cardcn] = 1;
			                                cornerHits[corner][cardcn] = 1;
			                               
			                                player.fields[43].SetByteArray(cO_rare);
			                                player.fields[42].SetObjectArray(cornerHits);
			                                
			                                cO_outX = cornerHits;
													
											// When player field 30 is 1, the counters are updated
											// but the card is not marked as hit, and no later
											// corners of this card are tested.
											if (player.fields[30].GetInt() == 1) {
												break;
											}
											
									 		// Only the first card of these two kinds is kept in
									 		// field 44; later ones do not replace it while it is
									 		// non-null.
									 		if (cardcn == tmp.jc.static_fields[5].GetInt() /* CARD_A */ || cardcn == tmp.jc.static_fields[11].GetInt() /* EGG_A */) {
									 			if (player.fields[44].GetObject() == null) {
									 				player.fields[44].SetObject(tmp);
									 			}
									 	}
									 		hit = true;
								 		
									 		// These two kinds set field 5 of the card to 1 and
									 		// stop testing further corners of this card.
									 		if (cardcn == tmp.jc.static_fields[9].GetInt() /* CARD_C */ || cardcn == tmp.jc.static_fields[13].GetInt() /* EGG_C */) {
												tmp.fields[5].SetInt(1); /* dead */
												break;
											}
										
											// This kind calls the card's method 20 with argument
											// 1, pushing the card before the argument, then stops
											// testing further corners.
											if (cardcn == tmp.jc.static_fields[10].GetInt() /* EGG_B */) {
												env.DataStack.Push(tmp); /* tmp.addStone(1) */
												env.DataStack.Push(1);
												env.ExecuteFromNative(tmp.jc.methods[20]);
												break;
											}
			                            }
			                        }
			                    }
			            	}
						}
						// Counts each card once, however many corners hit it, and saves the
						// per-kind tally in field 40.
						if(hit){
							hitCount++;
	        				cO_mycnt[cardcn]++;
	        				
	        				player.fields[40].SetIntArray(cO_mycnt);
	        				
	        				// A second hit card ends the whole method, so cards later in the list
	        				// are not tested on this call.
	        				if(hitCount>1){	
	        					return;
	        				}
						}
			            
		          }
			    } 
			    
				
			}
		}
		
		/// <summary>
		/// Native body for CGameScene.DrawObject: calls method 19 on each counted object in the
		/// shared list, passing the graphics object.
		/// </summary>
		private sealed class DrawObject : Method
		{
			public  DrawObject () : base(2)
			{
				this.parameters_real_size = this.parameters_size = 2;
			}
			
			public override void Execute  (Environment env)
			{
				// The graphics argument is on top of the stack, with the scene receiver under it.
				JavaObject graphics = env.DataStack.Pop() as JavaObject;
				int m;
				JavaObject this_ = env.DataStack.Pop() as JavaObject;
				// This instance is overwritten by the first list entry inside the loop; only the
				// class lookups through constants are needed.
				JavaObject jobjS = new JavaObject(this_.jc.constants[335].GetObject() as JavaClass);
			   JavaObject E_jobj = new JavaObject(this_.jc.constants[2].GetObject() as JavaClass);
			   JavaObject D_jobj = E_jobj.jc.static_fields[1].GetObject() as JavaObject;
			   Object[] elements = D_jobj.fields[0].GetObjectArray();
			   
			   JavaObject[] objects = new JavaObject[elements.Length];
				 for (int m1 = 0; m1 < elements.Length; m1++) {
					 objects[m1] = elements[m1] as JavaObject;
				 }
				int n = size(objects);
				 // Walks indices 0 to n-1, where n counts the non-null entries. It relies on the
				 // non-null objects filling the front of the array, in the order SortObject left
				 // them.
				 for(m = 0; m < n; m++){
				 	jobjS = objects[m];
			    	env.DataStack.Push(jobjS);
			   		env.DataStack.Push(graphics);
					env.ExecuteFromNative(jobjS.jc.methods[19]);
				 }
				
			}
		}
		
		/// <summary>
		/// Pops an int, an element and a receiver and logs field 32 of the receiver; it pushes no
		/// result and changes nothing.
		/// </summary>
		private sealed class C_addElement : Method
		{
			public  C_addElement () : base(2)
			{
				this.parameters_real_size = this.parameters_size = 3;
			
			}
			
			public override void Execute  (Environment env)
			{
				
				Int32 index = env.DataStack.PopInt();
				Object element = env.DataStack.Pop();
		    	JavaObject owner = env.DataStack.Pop() as JavaObject;
		    	System.Console.WriteLine("next trap:" + owner.fields[32].GetInt());
			
			}
		}
		
		/// <summary>
		/// Native body for CScene.GetTrap(II)I: returns the character at step in one of eight trap
		/// lines from the superclass's static field 48.
		/// </summary>
		private sealed class GetTrap : Method
		{
			public  GetTrap () : base(2)
			{
				this.parameters_real_size = this.parameters_size = 3;
			}
			
			public override void Execute  (Environment env)
			{
				Int32 line = env.DataStack.PopInt();
				Int32 step = env.DataStack.PopInt();
			    JavaObject scene = env.DataStack.Pop() as JavaObject;
			    
			    // The table lives in the superclass's statics, so this lookup goes through
			    // jc.super rather than the scene's own class.
			    Object[] trapLines = scene.jc.super.static_fields[48].GetObjectArray();
			    System.Console.WriteLine("line:"+line+" step:"+step);
			    
			    // line is clamped to 0 to 7. step is not clamped, so a step past the end of the
			    // chosen line throws IndexOutOfRangeException.
			    if(line < 0){
			    	line = 0;
			    	
			    } else if(line >= 8){
			    	line = 7;
			    	
			   	}
    
			     char[] lineChars = trapLines[line] as char[];
			    
			    char trap;
			    trap = lineChars[step];
			    env.DataStack.Push(trap);
			}
		}
		
		/// <summary>
		/// Native body for CGame.setSoftKeyLeft(String, boolean, boolean): may set two flags and
		/// stores or clears the label kept in static field 12.
		/// </summary>
		private sealed class SetSoftKeyLeft : Method
		{
			public  SetSoftKeyLeft () : base(1)
			{
				this.parameters_real_size = this.parameters_size = 4;
			}
			
			public override void Execute  (Environment env)
			{
				// Booleans arrive as ints, with the last one on top, then the label string and the
				// receiver.
				Int32 flagB = env.DataStack.PopInt();
				Int32 flagA = env.DataStack.PopInt();
			    JavaObject label = env.DataStack.Pop() as JavaObject;
			   // Copies the whole char array in field 0 of the Java string. A null label is kept
			   // as null so the checks below can tell it apart.
			   String labelText = label != null ? new String(label.fields[0].GetCharArray() ) : null;
			   
			   JavaObject game = env.DataStack.Pop() as JavaObject;
		
				JavaObject labelString;
		
				// When flagA is 1 and flagB is not, index 4 of both static byte arrays is set and
				// saved.
				if (flagA == 1 && flagB != 1) {
					Byte[] byte_133 = game.jc.static_fields[320].GetByteArray();
					Byte[] byte_134 = game.jc.static_fields[321].GetByteArray();
					byte_133[4] = 1;
					byte_134[4] = 1;
					game.jc.static_fields[320].SetByteArray(byte_133);
					game.jc.static_fields[321].SetByteArray(byte_134);
				}
				// With flagA 1 and a label, a new Java string is stored. With flagA other than 1,
				// the label is cleared. With flagA 1 and no label, field 12 stays as it was.
				if (flagA == 1 && labelText != null) {
					labelString = new JavaObject(env.vm.StringClass, labelText);
					game.jc.static_fields[12].SetObject(labelString);
				} else if (flagA != 1) {
					labelString = null;
					game.jc.static_fields[12].SetObject(labelString);
				}
			    
			}
		}
		
		/// <summary>
		/// Native body for CGame.ReadStringFile: fills two 100-slot string tables and twelve stage
		/// texts from the arrays below instead of reading any file.
		/// </summary>
		private sealed class ReadStringFile : Method
		{
			public  ReadStringFile () : base(2)
			{
				this.parameters_real_size = this.parameters_size = 1;
			}
			
			/// <summary>
			/// 39 entries, copied into indices 0 to 38 of the first table.
			/// </summary>
			private static String[] pathDat = new String[] { 
																			"tip.csv", "maptip1.csv", "maptip2.csv", "maptip3.csv", "maptip4.csv", 
																			"maptip5.csv", "tip1.gif", "tip2.gif", "map1tip1.gif", "map1tip2.gif", 
																			"map2tip1.gif", "map2tip2.gif", "map3tip1.gif", "map3tip2.gif", "map4tip1.gif", 
																			"map4tip2.gif", "map5tip1.gif", "map5tip2.gif", "map1bg.gif", "map2bg.gif", 
																			"map3bg.gif", "map4bg.gif", "map5bg.gif", "map1data.csv", "map2data.csv", 
																			"map3data.csv", "map4data.csv", "map5data.csv", "map_selectBG.jpg", "tip_menu.gif", 
																			"BGM.jar", "map_ver.dat", "chara.jpg", "chara_parts.gif", "tip3.gif", 
																			"status.csv", "howplay1.gif", "howplay2.gif", "title.gif" };
			/// <summary>
			/// 94 entries, copied into indices 0 to 93 of the second table. Indices 73 to 84, from
			/// "jump.mld" to "brake.mld", are also copied into the stage texts.
			/// </summary>
			private static String[] mesDat = new String[] { 
																			"展開ｴﾗｰ", "ﾃﾞｰﾀが破損しています,お手数ですがｱﾌﾟﾘを一旦削除後,再ﾀﾞｳﾝﾛｰﾄﾞをお願いします", "webﾗﾝｷﾝｸﾞ", "位になりました", "../rank.cgi?uid=NULLGWDOCOMO&mode=view&y=", 
																			"あなたの今回のﾎﾟｲﾝﾄ", "ﾌﾟﾘﾆｰ", "ﾗﾝｸｲﾝしました ", " 位です!", "ﾗﾝｷﾝｸﾞ外でした!", "はい", 
																			"いいえ", "ｽｺｱを送信しますか?", "ｽｺｱが0です 送信できません!", "webﾗﾝｷﾝｸﾞに移動しますか?", "会員登録がされていません。ｻﾝﾌﾟﾙ工房 を開きますか?", 
																			"ﾗﾝｷﾝｸﾞ非対応機種です!ﾗﾝｷﾝｸﾞを送信することができません", "ｵﾌﾟｼｮﾝ", "音量:", "♪", "振動: ON", 
																			"振動: OFF", "ﾀｲﾄﾙへ戻る", "ｱﾌﾟﾘ終了", "戻る", "音量:", 
																			"ﾀｲﾄﾙへ戻りますか?", "ｱﾌﾟﾘを終了しますか?", "LoadSound Err!", "LoadMapHit Err!", "0.txt", 
																			"1.txt", "ﾒﾆｭｰ", "ｴﾗｰ", "閉", "+500", 
																			"+2000", "+5000", "+1000", "+10000", "+50000", 
																			"+100000", "ﾗﾝｷﾝｸﾞ登録非対応機種です", "予期せぬｴﾗｰ,ｱﾌﾟﾘ再起動をお願いします", "ﾕｰｻﾞｰﾈｰﾑが登録されていません、登録後、再度送信お願いします", "SE1.jar", 
																			"SE2.jar", "BGM.jar", "0.00", "../rank.cgi?uid=NULLGWDOCOMO&mode=write&y=", "/SE1.jar", 
																			"/SE2.jar", "se/list.csv", "se/", "microedition.platform", "select.mld", 
																			"cursor.mld", "info", " Group not found.", "d505", "f505", 
																			"n505", "p900", "sh505", "so505", "p505", 
																			"status.csv", "../index_rank.html", "finish.mld", "plhat.mld", "117.mld", 
																			"---", "145.mld", "jump.mld", "hit.mld", "get.mld", 
																			"bound.mld", "boost.mld", "bomb.mld", "plhat.mld", "finish.mld", 
																			"badway.mld", "shigemi.mld", "beam.mld", "brake.mld", "ｼｮｰﾄｽﾃｰｼﾞを18秒ｸﾘｱ", 
																			"ｽﾃｰｼﾞ1～4を全てｸﾘｱ", "ﾌｪｲｸｽﾃｰｼﾞを19秒ｸﾘｱ", "ｼｮｰﾄｽﾃｰｼﾞを14秒ｸﾘｱ", "WEBﾗﾝｷﾝｸﾞで50位以上", 
																			"ﾄﾞﾘﾌﾄｽﾃｰｼﾞを25秒ｸﾘｱ", "耐久ｽﾃｰｼﾞを35秒ｸﾘｱ", "ﾛﾝｸﾞｽﾃｰｼﾞを30秒ｸﾘｱ", "http://games.example/i/index.html"};
			
			/// <summary>
			/// Each Java string is updated in place: field 0 gets the chars, field 1 gets 0 and
			/// field 2 gets the length. Both tables need a non-null object at all 100 indices, or
			/// the write throws.
			/// </summary>
			public override void Execute  (Environment env)
			{
				JavaObject game = env.DataStack.Pop() as JavaObject;
				Object[] stringTables = game.jc.static_fields[46].GetObjectArray();
				String str;
				JavaObject stringObject;
				int totalNum = 100;
				for (int i = 0; i < totalNum; i++) {
					stringObject = ((Object[])  stringTables[0]) [i] as JavaObject;
					// Past the 39 entries, the array slot is set to null, but the object already
					// fetched still gets the index as text. Example: slot 50 is cleared while its
					// old object now reads "50".
					if (i<pathDat.Length){
						str = pathDat[i];
					} else {
						((Object[])  stringTables[0])[i] = null;
						str = ""+i;
					}
					stringObject.fields[0].SetCharArray( (str).ToCharArray() );
					stringObject.fields[1].SetInt( 0 );
					stringObject.fields[2].SetInt( str.Length );
				}
				
				for (int i = 0; i < totalNum; i++) {
					stringObject = ((Object[])  stringTables[1]) [i] as JavaObject;
					if (i<mesDat.Length){
						str = mesDat[i];
					} else {
						((Object[])  stringTables[1])[i] = null;
						// The same clearing happens past the 94 entries of the second table, where
						// the fetched object gets the index times 100. Example: slot 95 gets
						// "9500".
						str = ""+i*100;
					}
					stringObject.fields[0].SetCharArray( (str).ToCharArray() );
					stringObject.fields[1].SetInt( 0 );
					stringObject.fields[2].SetInt( str.Length );
				}
				
				// The stage class is found through constant 943. The first twelve entries of its
				// static field 21 are overwritten with table entries 73 to 84.
				JavaClass stageClass = game.jc.constants[943].GetObject() as JavaClass;
				Object[] Stages_txtData = stageClass.static_fields[21].GetObjectArray();
				for (int i = 0; i < 12; i++) {
					stringObject = Stages_txtData[i] as JavaObject;
					str = mesDat[73 + i];
					stringObject.fields[0].SetCharArray((str).ToCharArray());
					stringObject.fields[1].SetInt(0);
					stringObject.fields[2].SetInt(str.Length);
				}
				System.Console.WriteLine("");
							
			}
		}
	}
}
