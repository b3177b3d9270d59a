/*
 * Tests for a game run on a Java VM host. Each test builds the VM classes and objects a game
 * method reads, using Game helpers that size a class's fields, statics and constants by index. It
 * then runs the method by its Java signature through Call, or posts to the local ranking service,
 * or calls the AppMain fixed-point helpers directly. Finally it checks the fields, arrays, stack
 * value or recorded calls that the method leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iAppli;
using JavaCore;
using Environment = JavaCore.Environment;
using JavaCore.VM;
using Xunit;

public class JigokuTests
{
	/// <summary>
	/// Collects the calls caught by Recorder methods placed in class method slots; xUnit makes a
	/// new instance for each test, so each test starts with this log empty.
	/// </summary>
	readonly List<(string name, object[] args)> log = new List<(string, object[])>();
	readonly Environment env = Game.Env();

	void Call(string signature, params object[] args)
	{
		Game.Call(env, 1, signature, args);
	}

	/// <summary>A game object whose class's constant 2 names the class that holds the object list.</summary>
	static JavaObject Scene(JavaClass objectClass, object[] list)
	{
		// The holder's field 0 carries the list, and static 1 of objectClass points at the holder,
		// so the game reaches the list through the class.
		JavaObject holder = new JavaObject(Game.Class(1));
		holder.fields[0].SetObjectArray(list);
		objectClass.static_fields[1].SetObject(holder);
		JavaObject scene = new JavaObject(Game.Class(0, 0, 336));
		scene.jc.constants[2].SetObject(objectClass);
		// Constant 335 is given the same class as constant 2, so the scene class is built with 336
		// constants.
		scene.jc.constants[335].SetObject(objectClass);
		return scene;
	}

	[Fact]
	public void RankingPostsAreAnsweredByteForByte()
	{
		// A write returns six comma-separated values.
		Assert.Equal("2,0,0,0,0,0"u8.ToArray(), Game.Post(1, "http://localhost/rank.cgi", "mode", "write", "y", "120"));
		byte[] view = Game.Post(1, "http://localhost/rank.cgi", "mode", "view");
		Assert.Equal(32, view.Length);
		// The view reply is 32 bytes: "2," followed by five 6-byte entries, each a zero byte then
		// ",0,0,".
		Assert.Equal("2,"u8.ToArray().Concat(Enumerable.Repeat(new byte[] { 0, (byte)',', (byte)'0', (byte)',', (byte)'0', (byte)',' }, 5).SelectMany(b => b)), view);
	}

	[Fact]
	public void StringTablesAreFilledAndNulledPastThem()
	{
		object[] Strings(int n) => Enumerable.Range(0, n).Select(i => (object)Game.Str(env, "")).ToArray();
		// Paths and messages get 100 slots each and sounds get 12, so the null checks below cover
		// every slot past the entries that are filled.
		object[] paths = Strings(100), messages = Strings(100), sounds = Strings(12);
		JavaClass texts = Game.Class(0, 22);
		texts.static_fields[21].SetObjectArray(sounds);
		JavaObject game = new JavaObject(Game.Class(0, 47, 944));
		// Static 46 of the game class holds the path and message tables, and constant 943 leads to
		// the class whose static 21 holds the sound table.
		game.jc.static_fields[46].SetObjectArray(new object[] { paths, messages });
		game.jc.constants[943].SetObject(texts);
		object first = paths[0];
		Call("GameClass/CGame.ReadStringFile()V", game);
		Assert.Equal(new[] { "tip.csv", "title.gif" }, new[] { paths[0], paths[38] }.Select(Game.Text));
		// The object that was at index 0 before the call must end with field 2 equal to 7, the
		// length of tip.csv.
		Assert.Equal(7, ((JavaObject)first).fields[2].GetInt());
		Assert.All(paths.Skip(39), Assert.Null);
		Assert.Equal(new[] { "展開ｴﾗｰ", "http://games.example/i/index.html" }, new[] { messages[0], messages[93] }.Select(Game.Text));
		Assert.All(messages.Skip(94), Assert.Null);
		Assert.Equal(new[] { "jump.mld", "brake.mld" }, new[] { sounds[0], sounds[11] }.Select(Game.Text));
	}

	[Fact]
	public void SoftKeyLabelAndFlags()
	{
		JavaObject game = new JavaObject(Game.Class(0, 322));
		Slot[] s = game.jc.static_fields;
		s[320].SetByteArray(new byte[5]);
		s[321].SetByteArray(new byte[5]);
		Call("GameClass/CGame.setSoftKeyLeft(Ljava/lang/String;ZZ)V", game, Game.Str(env, "ﾒﾆｭｰ"), 1, 1);
		Assert.Equal("ﾒﾆｭｰ", Game.Text(s[12].GetObject()));
		// Byte values can't be negative, so a sum of 0 means index 4 is 0 in both arrays when the
		// second flag is set.
		Assert.Equal(0, s[320].GetByteArray()[4] + s[321].GetByteArray()[4]);
		Call("GameClass/CGame.setSoftKeyLeft(Ljava/lang/String;ZZ)V", game, Game.Str(env, "閉"), 1, 0);
		Assert.Equal("閉", Game.Text(s[12].GetObject()));
		Assert.Equal((1, 1), (s[320].GetByteArray()[4], s[321].GetByteArray()[4]));
		// With the first flag false, static 12 is cleared whatever label is passed.
		Call("GameClass/CGame.setSoftKeyLeft(Ljava/lang/String;ZZ)V", game, Game.Str(env, "x"), 0, 0);
		Assert.Null(s[12].GetObject());
	}

	[Fact]
	public void TrapIsReadWithTheLineClamped()
	{
		JavaObject scene = new JavaObject(Game.Class(0));
		scene.jc.super = Game.Class(0, 49);
		// Eight rows of five characters, where row l is "abcd" followed by the digit l.
		scene.jc.super.static_fields[48].SetObjectArray(Enumerable.Range(0, 8).Select(l => ("abcd" + l).ToCharArray()).ToArray());
		int Trap(int step, int line)
		{
			Call("GameState/CScene.GetTrap(II)I", scene, step, line);
			return env.DataStack.PopInt();
		}
		Assert.Equal('c', Trap(2, 3));
		Assert.Equal('7', Trap(4, 9));
		Assert.Equal('0', Trap(4, -1));
	}

	[Fact]
	public void ObjectsAreSortedByDrawYThenXAndDrawnInOrder()
	{
		JavaClass cls = Game.Class(31, 3, 0, 20);
		cls.static_fields[2].SetInt(5);
		cls.methods[19] = new Recorder(log, "draw", 2);
		// Field 17 holds a fixed-point x with y 0, field 20 is set from imgY and field 30 starts
		// at 0.
		JavaObject Obj(int card, int imgY, int x) => Game.Obj(cls, (3, card), (20, imgY), (17, new[] { AppMain.toFp(x), 0 }), (30, 0));
		JavaObject a = Obj(1, 100, 50), b = Obj(0, 120, 10), c = Obj(8, 125, 10), f = Obj(2, 100, 80);
		JavaObject d = Obj(99, 0, 10), e = Obj(99, 0, 10);
		d.fields[30].SetInt(1);
		e.fields[22].SetIntArray(new[] { 0, AppMain.toFp(50) });
		// The two null slots must stay at the end after sorting.
		JavaObject scene = Scene(cls, new object[] { a, d, b, f, e, c, null, null });
		Call("GameState/CGameScene.SortObject()V", scene);
		object[] sorted = ((JavaObject)cls.static_fields[1].GetObject()).fields[0].GetObjectArray();
		// d has field 30 set and sorts after every other object. e has field 22 set to y 50 and
		// sorts first.
		Assert.Equal(new[] { e, b, c, f, a, d, null, null }, sorted);

		JavaObject graphics = new JavaObject(Game.Class(0));
		Call("GameState/CGameScene.DrawObject(Lcom/nttdocomo/ui/Graphics;)V", scene, graphics);
		// Only the six non-null objects are drawn, in sorted order, each with the same graphics
		// object.
		Assert.Equal(sorted.Take(6), log.Select(l => l.args[0]));
		Assert.All(log, l => Assert.Same(graphics, l.args[1]));
	}

	[Fact]
	public void PlayerCornersHitCardsAndTakeTheirEffects()
	{
		JavaClass card = Game.Class(18, 15, 0, 21);
		// Pairs of static index and card number, so static 5 holds 1, static 9 holds 3, and so on.
		int[] numbers = { 5, 1, 9, 3, 10, 5, 11, 4, 13, 6, 14, 9 };  // static index, card number
		for (int i = 0; i < numbers.Length; i += 2)
			card.static_fields[numbers[i]].SetInt(numbers[i + 1]);
		card.methods[20] = new Recorder(log, "addStone", 2);
		// Corner offsets of a 40-unit square centred on the card's position.
		int[][] quad = { new[] { -20, 20, 20, -20 }, new[] { -20, -20, 20, 20 } };
		JavaObject Card(int number, int x, int y) => Game.Obj(card, (3, number), (16, quad), (17, new[] { AppMain.toFp(x), AppMain.toFp(y) }));
		JavaObject Player(params object[] cards)
		{
			Scene(card, cards);
			JavaClass cls = Game.Class(45, 0, 324);
			foreach (int c in new[] { 2, 104, 323 })
				cls.constants[c].SetObject(card);
			int[][] corners = { new[] { -5, 5, 5, -5 }, new[] { -5, -5, 5, 5 } };
			// The player's own corners form a 10-unit square. The per-card arrays in fields 40 to
			// 43 have ten entries, and field 42 has one array for each of the four corners.
			return Game.Obj(cls, (16, corners), (40, new int[10]), (41, new int[10]), (42, Enumerable.Range(0, 4).Select(i => new byte[10]).ToArray()), (43, new byte[10]));
		}

		JavaObject none = Card(9, 100, 100), cardA = Card(1, 100, 100), far = Card(2, 300, 100);
		JavaObject player = Player(none, cardA, far, null);
		Call("GameClass/CPlayer.CollisionPlayer(II)V", player, 100, 100);
		// Only card 1 at the player's position registers, with all four corners counted. Card 9 at
		// the same spot and card 2 200 units away leave index 0 and index 2 at 0.
		Assert.Equal(new[] { 0, 4, 0 }, player.fields[41].GetIntArray().Take(3));
		Assert.Equal(1, player.fields[40].GetIntArray()[1]);
		Assert.Equal(new byte[] { 0, 1, 0 }, player.fields[43].GetByteArray().Take(3));
		Assert.All((byte[][])player.fields[42].GetObjectArray(), c => Assert.Equal(1, c[1]));
		Assert.Same(cardA, player.fields[44].GetObject());
		Assert.Equal(0, player.fields[40].GetIntArray()[9]);

		JavaObject dead = Card(3, 110, 100), stone = Card(5, 100, 110);
		player = Player(dead, stone);
		Call("GameClass/CPlayer.CollisionPlayer(II)V", player, 100, 100);
		Assert.Equal(1, dead.fields[5].GetInt());
		Assert.Equal(new[] { ("addStone", (object)stone, (object)1) }, log.Select(l => (l.name, l.args[0], l.args[1])));
		// Here indices 3 and 5 match the card numbers of dead and stone, not their list positions
		// 0 and 1.
		Assert.Equal((1, 1), (player.fields[41].GetIntArray()[3], player.fields[41].GetIntArray()[5]));
		Assert.Null(player.fields[44].GetObject());
	}

	[Fact]
	public void FixedPointHelpers()
	{
		// toFp scales by 4096, and toInt rounds halves away from zero: 3.5 becomes 4, just under
		// 3.5 becomes 3, and -3.5 becomes -4.
		Assert.Equal(4, AppMain.toInt(AppMain.toFp(3) + 2048));
		Assert.Equal(3, AppMain.toInt(AppMain.toFp(3) + 2047));
		Assert.Equal(-4, AppMain.toInt(-AppMain.toFp(3) - 2048));
		Assert.Equal(6144, AppMain.div(AppMain.toFp(3), AppMain.toFp(2)));
		// 1/1.5 is 2730.67 in these units, and the result is truncated toward zero for both signs.
		Assert.Equal(2730, AppMain.div(4096, 6144));
		Assert.Equal(-2730, AppMain.div(-4096, 6144));
		Assert.Equal(12288, AppMain.mul(AppMain.toFp(2), 6144));
		Assert.Equal(9216, AppMain.mul(6144, 6144));
		Assert.Equal(-9216, AppMain.mul(-6144, 6144));
		// 500.5 squared is 250500.25, which is 1026049024 after scaling and still fits in an int.
		Assert.Equal(1026049024, AppMain.mul(AppMain.toFp(500) + 2048, AppMain.toFp(500) + 2048));
		// 1000.5 squared scaled by 4096 is beyond int range and raises ArithmeticException instead
		// of wrapping.
		Assert.Throws<ArithmeticException>(() => AppMain.mul(AppMain.toFp(1000) + 2048, AppMain.toFp(1000) + 2048));
		// For the segment from (-10,-10) to (10,-10), the point (0,0) gives 1, (0,-20) on the
		// other side gives -1, and (0,-10) on the line gives 0.
		Assert.Equal((1, -1, 0), (AppMain.GetSide(0, 0, -10, -10, 10, -10), AppMain.GetSide(0, -20, -10, -10, 10, -10), AppMain.GetSide(0, -10, -10, -10, 10, -10)));
	}
}
