/// <summary>
/// Match settings held in static fields, so a choice made in the menu is still there after the game
/// scene loads. The defaults are draw mode, doubles up to 6, a score of 50 and the beginner CPU.
/// </summary>
public static class GameGlobal {
	public enum CPULevels { BEGINNER, ADVANCE }
	public enum GameModes { DRAW, BLOCK }
	//COUNT counts won rounds, the mode the menu calls ROUND
	public enum ScoreModes { ROUND, POINT, COUNT = ROUND }
	public enum GameTypes { NORMAL, QUICK }

	public static int MaxDouble = 6;
	public static int MaxScore = 50;
	public static int NumberOfPlayers = 1;
	public static int BidAmount = 0;
	public static bool IsLoadGame = false;
	public static bool IsPlayingWithTeams = false;
	public static bool IsInvitation = false;
	public static CPULevels CPULevel = CPULevels.BEGINNER;
	public static GameModes GameMode = GameModes.DRAW;
	public static ScoreModes ScoreMode = ScoreModes.ROUND;
	public static GameTypes GameType = GameTypes.NORMAL;
}
