/*
 * Runs AppMain.Main under the Japanese and US cultures. It checks the culture-dependent creator
 * and title, and the three titles registered in AppBase with their natives, HTTP paths, proxies
 * and display info.
 */
using System.Globalization;
using System.Linq;
using iAppli;
using JavaCore;
using Xunit;

public class StartTests
{
	[Theory]
	[InlineData("ja-JP", "サンプル工房", "ミニゲームパック1")]
	[InlineData("en-US", "Sample Works", "MiniGamePack 1")]
	public void MainRegistersTheThreeTitles(string culture, string creator, string title)
	{
		CultureInfo saved = CultureInfo.CurrentCulture;
		// Main reads the current culture, so it is switched only around the call and put back in
		// finally, even if Main throws, so later tests are not affected.
		CultureInfo.CurrentCulture = new CultureInfo(culture);
		try {
			AppMain.Main(new string[0]);
		} finally {
			CultureInfo.CurrentCulture = saved;
		}
		Assert.Equal(creator, AppBase.Creator);
		Assert.Equal(title, AppBase.Title);
		RegisteredTitle[] t = AppBase.Titles;
		Assert.Equal(3, t.Length);
		// The first title's native keys are compared in registration order.
		Assert.Equal(new[] { "b.r()Z", "b.o()V", "b.a(ZI)V", "a.a(II)I", "b.mediaAction(Lcom/nttdocomo/ui/MediaPresenter;II)V" },
					 t[0].Natives.Keys);
		Assert.Equal(6, t[1].Natives.Count);
		Assert.Contains("GameClass/CPlayer.CollisionPlayer(II)V", t[1].Natives.Keys);
		Assert.Empty(t[2].Natives);
		Assert.Equal(new[] { "games.example/i/appli/epdx/app/rank.cgi" }, t[0].HttpPaths.Keys);
		Assert.Equal(new[] { "localhost/rank.cgi" }, t[1].HttpPaths.Keys);
		Assert.Equal(3, t[2].HttpPaths.Count);
		Assert.All(t, x => Assert.NotNull(x.Proxy));
		Assert.All(t, x => Assert.Equal(11, x.Info.OnScreenCtrlKeys.Length));
		Assert.Contains('ギ', t[0].Info.DefinedFontChars);
		Assert.Equal(2048, t[0].Info.GraphicsConfig.textureEntryCount);
		// Only the third title has DrawSkip set.
		Assert.Equal(new[] { false, false, true }, t.Select(x => x.Info.DrawSkip));
	}
}
