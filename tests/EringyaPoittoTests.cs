using System.Collections.Generic;
using System.Linq;
using System.Text;
using JavaCore;
using JavaCore.VM;
using Xunit;

public class EringyaPoittoTests
{
	readonly List<(string name, object[] args)> log = new List<(string, object[])>();
	readonly Environment env = Game.Env();
	readonly JavaObject[] players;
	readonly JavaObject owner;
	readonly Slot[] s;

	/// <summary>Eringya's class b as the natives read it: the two players, the sounds and their flags, the stage table.</summary>
	public EringyaPoittoTests()
	{
		JavaClass player = Game.Class(0, 0, 0, 23);
		player.methods[16] = new Recorder(log, "play", 1);
		player.methods[17] = new Recorder(log, "setAttribute", 3);
		player.methods[21] = new Recorder(log, "setSound", 2);
		player.methods[22] = new Recorder(log, "stop", 1);
		players = new[] { new JavaObject(player), new JavaObject(player) };
		owner = new JavaObject(Game.Class(26, 71, 0, 35));
		s = owner.jc.static_fields;
		s[63].SetObjectArray(players);
		s[64].SetObjectArray(Enumerable.Range(0, 3).Select(i => new JavaObject(Game.Class(0))).ToArray());
		s[14].SetByteArray(new byte[] { 0, 1, 0 });
		s[65].SetByteArray(new byte[2]);
		s[66].SetInt(80);
		s[67].SetIntArray(new[] { -1, -1 });
		s[68].SetByteArray(new byte[2]);
		s[15].SetObjectArray(Enumerable.Range(0, 6).Select(j => Enumerable.Range(j * 10, 10).ToArray()).ToArray());
	}

	static string Reply(int title, string url, params string[] query)
	{
		return Encoding.ASCII.GetString(Game.Post(title, url, query));
	}

	[Fact]
	public void RankingPostsAreAnsweredLocally()
	{
		string eringya = "http://games.example/i/appli/epdx/app/rank.cgi", poitto = "http://localhost/cgi/rank.cgi";
		Assert.Equal("0,0,", Reply(0, eringya, "mode", "write", "clear", "1", "score", "120"));
		Assert.Equal("1", Reply(0, eringya, "mode", "score", "stage", "3", "score", "120"));
		Assert.Equal("1,-", Reply(2, poitto, "mode", "view1"));
		Assert.Equal("1,-", Reply(2, poitto, "mode", "view2"));
		Assert.Equal("-1", Reply(2, poitto, "mode", "write", "score", "300", "throw", "12"));
		Assert.Equal("", Reply(2, "http://localhost/cgi/other.cgi", "mode", "view1"));
	}

	[Fact]
	public void BoardCellIsReadWithClampedCoordinates()
	{
		int[][] grid = Enumerable.Range(0, 13).Select(r => Enumerable.Range(r * 100, 14).ToArray()).ToArray();
		JavaObject board = Game.Obj(Game.Class(3), (2, grid));
		int Cell(int column, int row)
		{
			Game.Call(env, 0, "a.a(II)I", board, column, row);
			return env.DataStack.PopInt();
		}
		Assert.Equal(705, Cell(5, 7));
		Assert.Equal(13, Cell(20, -3));
		Assert.Equal(1200, Cell(-1, 15));
	}

	[Fact]
	public void SoundPlaysOnEachChannelAndStops()
	{
		byte[] playing = s[65].GetByteArray(), looping = s[68].GetByteArray();
		int[] tracks = s[67].GetIntArray();
		playing[0] = 1;
		Game.Call(env, 0, "b.a(ZI)V", owner, 1, 1);
		Assert.Equal(new[] { "stop", "setSound", "setAttribute", "play" }, log.Select(c => c.name));
		Assert.All(log, c => Assert.Same(players[0], c.args[0]));
		Assert.Same(s[64].GetObjectArray()[1], log[1].args[1]);
		Assert.Equal(new object[] { players[0], 4, 80 }, log[2].args);
		Assert.Equal((1, 1, 1), (playing[0], looping[0], tracks[0]));

		log.Clear();
		Game.Call(env, 0, "b.a(ZI)V", owner, 0, 2);
		Assert.Equal(new[] { "setSound", "setAttribute", "play" }, log.Select(c => c.name));
		Assert.All(log, c => Assert.Same(players[1], c.args[0]));
		Assert.Equal((1, 0, 2), (playing[1], looping[1], tracks[1]));

		log.Clear();
		Game.Call(env, 0, "b.a(ZI)V", owner, 1, -1);
		Assert.Equal(new[] { ("stop", (object)players[0]) }, log.Select(c => (c.name, c.args[0])));
		Assert.Equal((0, 0, -1), (playing[0], looping[0], tracks[0]));
		Assert.Equal(1, playing[1]);

		log.Clear();
		s[66].SetInt(0);
		Game.Call(env, 0, "b.a(ZI)V", owner, 0, 2);
		Assert.Empty(log);
	}

	[Fact]
	public void MediaEndReplaysALoopingPlayerAndStopsAnother()
	{
		const string media = "b.mediaAction(Lcom/nttdocomo/ui/MediaPresenter;II)V";
		s[65].SetByteArray(new byte[] { 1, 1 });
		s[67].SetIntArray(new[] { 3, 4 });
		s[68].SetByteArray(new byte[] { 1, 0 });
		Game.Call(env, 0, media, owner, players[0], 3, 0);
		Assert.Equal(new[] { ("play", (object)players[0]) }, log.Select(c => (c.name, c.args[0])));

		log.Clear();
		Game.Call(env, 0, media, owner, players[1], 3, 0);
		Assert.Equal(new[] { ("stop", (object)players[1]) }, log.Select(c => (c.name, c.args[0])));
		Assert.Equal(new byte[] { 1, 0 }, s[65].GetByteArray());
		Assert.Equal(new[] { 3, -1 }, s[67].GetIntArray());

		log.Clear();
		Game.Call(env, 0, media, owner, players[0], 1, 0);
		Assert.Empty(log);
	}

	[Fact]
	public void RareStagesAreMarkedAndMessagesTranslated()
	{
		env.current = new Frame(new Recorder(log, "r", 0) { jc = owner.jc }, 1);
		env.current.locals[0].SetObject(owner);
		s[51].SetIntArray(new[] { 7, 9, 6, 0, 0 });
		s[16].SetByteArray(new byte[] { 0, 0, 1, 0, 0, 0 });
		s[18].SetObjectArray(new object[] { Game.Str(env, Game.Sjis("このゲームのあらすじ")), Game.Str(env, "??") });
		s[19].SetObjectArray(new object[] { Game.Str(env, Game.Sjis("エリー")), Game.Str(env, " ") });
		Game.Call(env, 0, "b.r()Z");
		Assert.Equal(1, env.DataStack.PopInt());
		Assert.Equal(new byte[] { 0, 1, 1, 0, 0, 0 }, s[16].GetByteArray());
		Assert.Equal(new[] { "このゲームのあらすじ", "このゲームのあらすじ" }, s[18].GetObjectArray().Select(Game.Text));
		Assert.Equal(new[] { "エリー", " " }, s[19].GetObjectArray().Select(Game.Text));

		Game.Call(env, 0, "b.r()Z");
		Assert.Equal(0, env.DataStack.PopInt());
		Assert.Equal("このゲームのあらすじ", Game.Text(s[18].GetObjectArray()[0]));
	}

	[Fact]
	public void StagePanelDrawsNameCountsBestsAndTiles()
	{
		JavaClass graphics = Game.Class(0, 0, 0, 35), font = Game.Class(0, 0, 0, 21), stage = Game.Class(5, 0, 0, 13);
		graphics.methods[19] = new Recorder(log, "drawString", 4);
		graphics.methods[24] = new Recorder(log, "drawLine", 5);
		graphics.methods[31] = new Recorder(log, "drawImage", 8);
		graphics.methods[34] = new Recorder(log, "setColor", 2);
		font.methods[20] = new Recorder(log, "stringWidth", 2, 30);
		stage.methods[12] = new Recorder(log, "load", 2);
		owner.jc.methods[34] = new Recorder(log, "panel", 5);
		JavaObject g = new JavaObject(graphics), sprite = new JavaObject(Game.Class(0));
		int[][] grid = Enumerable.Range(0, 13).Select(r => Enumerable.Repeat(1, 14).ToArray()).ToArray();
		grid[2][3] = 4;
		JavaObject board = Game.Obj(stage, (1, Game.Str(env, Game.Sjis("1人でます"))), (2, grid), (3, 150), (4, 7));
		s[34].SetObject(board);
		s[52].SetInt(1);
		s[23].SetInt(2);
		owner.fields[25].SetIntArray(Enumerable.Range(0, 20).Select(i => i == 12 ? 90 : 0).ToArray());
		s[61].SetObject(g);
		s[4].SetInt(12);
		s[1].SetInt(3);
		s[62].SetObjectArray(new object[] { null, null, null, null, null, null, null, null, null, null, sprite });
		s[70].SetObject(new JavaObject(font));
		s[10].SetIntArray(new[] { 0, 0, 0, 0, 8 });

		Game.Call(env, 0, "b.o()V", owner);
		Assert.Equal(new object[] { board, 12 }, log[0].args);
		var strings = log.Where(c => c.name == "drawString").ToList();
		Assert.Equal(new[] { "1人でます", "出現数：7", "MyBest  ", "150p", "WebBest ", "90p" }, strings.Select(c => Game.Text(c.args[1])));
		Assert.Equal(new object[] { 96, 118 }, strings[0].args.Skip(2));
		Assert.Equal(new object[] { 200, 159 }, strings[3].args.Skip(2));
		Assert.Equal(new object[] { 230, 171 }, strings[5].args.Skip(2));
		Assert.Single(log, c => c.name == "drawLine");
		Assert.Equal(new object[] { g, sprite, 35, 138, 20, 10, 10, 10 }, log.Single(c => c.name == "drawImage").args);
	}
}
