/*
 * A saved-game snapshot. Each tile is kept by name with its position and rotation, listed by where
 * it lies (own hand, opponent's hand, table, boneyard), together with scores, names and settings.
 * The Serializable attribute and public fields let JsonUtility write and read it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SerializableTile {
	public string name;
	public Vector3 position;
	public Vector3 rotation;
}

[Serializable]
public class SerializableGameData {
	public List<SerializableTile> myTiles = new List<SerializableTile> ();
	public List<SerializableTile> opponentTiles = new List<SerializableTile> ();
	public List<SerializableTile> tableTiles = new List<SerializableTile> ();
	public List<SerializableTile> boneyardTiles = new List<SerializableTile> ();
	public int gameMaxScore;
	public int maxValue;
	public string myDisplayName;
	public string opponentDisplayName;
	public int myScore;
	public int opponentScore;
	public bool isFirstRound;
	public GameGlobal.CPULevels cpuLevel;
	public int valueFirst;
	public int valueLast;
	public string lastMovedTileName = string.Empty;
	public string centerTile = string.Empty;
	public bool isPlayingWithTeams;
	public int numberOfPlayers;
	public GameStatus status;
	public EndPlayed endPlayed;
}
