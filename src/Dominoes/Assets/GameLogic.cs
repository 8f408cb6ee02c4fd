using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using GameSparks.Core;
using GameSparks.Api.Requests;
using GameSparks.Api.Responses;
using UnityEngine.SceneManagement;
using Facebook.Unity;

public class GameLogic : MonoBehaviour {
	public GameObject prefabTile;
	public GameObject[] prefabSides;
	public GameObject tableObject;
	public GameStatus status;
	public GameGlobal.GameModes gameMode;
	public int maxValue = 6;
	public int gameMaxScore = 100;
	public Text messageText;
	public GameObject modalDialog;
	public Text modalText;
	public Button yesButton;
	public Button noButton;
	public Button okButton;
	public Button cancelButton;
	public Button shareButton;
	public RawImage myAvatar;
	public RawImage opponentAvatar;
	public Image myAvatarBorder;
	public Image opponentAvatarBorder;
	public Text myDisplayName;
	public Text opponentDisplayName;
	public Text myScoreText;
	public Text opponentScoreText;
	public Text maxScoreText;
	public Text bidCoinsText;
	public Toggle cameraButton;
	public Camera topCamera;
	public Camera frontCamera;
	public ParticleSystem fireworks;
	public GameObject tileHighlight;
	public GameObject menuPanel;
	public Toggle soundToggle;
	public AudioClip shuffleClip;
	public AudioClip tileClip;
	public AudioClip passClip;
	public AudioClip drawClip;
	public GameObject notificationCircle;
	public GameObject progressBar;
	//
	bool isPlayingWithCPU;
	bool myTurn = false;
	int tilesPerPerson = 7;
	float xTileHolder;
	float zTileHolder;
	GameObject movingTile = null;
	GameObject centerTile = null;
	int bidCoins = 0;
	//
	List<GameObject> tiles = new List<GameObject>();
	List<GameObject> myTiles = new List<GameObject>();
	List<GameObject> opponentTiles = new List<GameObject>();
	/// <summary>
	/// Runs from the first end (index 0) to the last; new tiles are inserted at 0 or appended.
	/// </summary>
	List<GameObject> tableTiles = new List<GameObject>();
	//
	int scramblingStartLocationX = 14;
	int scramblingStartLocationY = 9;
	float dropHeight = 3.5f;
	float tableHeight = 3f;
	Vector3 tileTargetPosition = Vector3.zero;
	Vector3 tileTargetRotation = Vector3.zero;
	Vector3 ownTileTargetPosition = Vector3.zero;
	Vector3 ownTileTargetRotation = Vector3.zero;
	float tileHeight = 2;
	float tileWidth = 1;
	//
	bool isDragging = false;
	GameObject selectedTile = null;
	Plane plane = new Plane(Vector3.up, Vector3.zero);
	bool canMove = false;
	bool moveTile = false;
	bool tilePlayed = false;
	int myScore = 0;
	int opponentScore = 0;
	/// <summary>
	/// Open pip values at the first and last ends of the line; -1 before any tile is played.
	/// </summary>
	int valueFirst = -1;
	int valueLast = -1;
	Vector3 originPosition = Vector3.zero;
	string lastMovedTileName = string.Empty;
	bool playerStart = false;
	bool isTight = false;
	bool isFirstRound = true;
	string winner = string.Empty;
	string finalScore = string.Empty;
	bool isStartRoundReceived = false;
	GameStatus nextStatus;
	GameStatus previousStatus;
	bool nextMyTurn = false;
	bool isSoundOn = true;
	bool isModal = false;
	bool canTurnAround = false;
	EndPlayed endPlayed = EndPlayed.NONE;
	bool afterDrawing = false;
	GameGlobal.CPULevels cpuLevel;
	/// <summary>
	/// Offsets from the center tile in tableTiles (see GetTargetTransform), grouped by how the next
	/// tile is placed.
	/// </summary>
	int[] upDir = new int[] {-1, -2, -3, -4, -18, -19, -20, -21, -22, -23, -24, -38, -39, -40, 8, 9, 10, 11, 12, 13, 14, 28, 29, 30, 31, 32, 33, 34 };
	int[] firstUpDir = new int[] { -17, -37, 7, 27 };
	int[] firstDownDir = new int[] { -7, -27, 17, 37 };
	int [] cornerDir1 = new int[] { -5, -15, -25, -35, 5, 15, 25, 35 };
	int [] cornerDir2 = new int[] { -6, -16, -26, -36, 6, 16, 26, 36 };
	int selectedIndex = 0;
	AudioSource soundSource;
	GameStatus previousServerStatus;
	bool completeSent = false;
	bool gameOver = false;
	string challengeId = string.Empty;

	void Awake() {
		soundSource = GetComponent<AudioSource> ();
		InitGame ();
		ChallengeManager.instance.RegisterChallengeStarted (ChallengeStartedCallback);
		ChallengeManager.instance.RegisterTurnTaken (TurnTakenCallback);
		ChallengeManager.instance.RegisterComplete (CompleteChallengeCallback);
		ChallengeManager.instance.RegisterDecline (ChallengeDeclineCallback);
		ChallengeManager.instance.RegisterRollbackTurn (RollbackTurn);
		ChallengeManager.instance.RegisterPlayStart (PlayStart);
		ChallengeManager.instance.notificationCircle = notificationCircle;
		if (!isPlayingWithCPU) {
			challengeId = ChallengeManager.instance.CurrentChallengeId;
			if (ChallengeManager.instance.CurrentStatus == ChallengeStatus.QUICKCREATED)
			{
				CreateTiles ();
				status = GameStatus.INITIALIZING;
			}
			//ask other guy
			else if (ChallengeManager.instance.CurrentStatus == ChallengeStatus.CREATED)
			{
				ShowMessage ("waiting accept", Color.yellow);
				status = GameStatus.WAITING_ACCEPT;
			}
			//my turn
			else if (ChallengeManager.instance.CurrentStatus == ChallengeStatus.ISSUED || ChallengeManager.instance.CurrentStatus == ChallengeStatus.ISSUED_WITH_TURN) {
				// bidCoins was set by InitGame above.
				if (bidCoins > CoinManager.Instance.Coins) {
					ShowDialogBox ("insufficient coins buy", delegate {
						modalDialog.SetActive (false);
						isModal = false;
						myTurn = true;
						status = GameStatus.CANCEL;
					});
				} else {
					ShowMessage ("waiting start", Color.yellow);
					// NextTurn sets IDLE, which the line after this block overrides with
					// WAITING_START.
					if (ChallengeManager.instance.CurrentStatus == ChallengeStatus.ISSUED_WITH_TURN) {
						NextTurn ();
					}
					status = GameStatus.WAITING_START;
				}
			}
			else if (ChallengeManager.instance.CurrentStatus == ChallengeStatus.TURNTAKEN)
			{
				if (ChallengeManager.instance.gameData != null)
				{
					SetInitialGameData (ChallengeManager.instance.gameData);
				} else {
					Debug.Log ("Error: No Game Data");
				}
			}
			else if (ChallengeManager.instance.CurrentStatus == ChallengeStatus.EXPIRED) {
				
			}
			else
			{
				Debug.Log ("Error: Unrecognize Status");
			}
		} else if (GameGlobal.IsLoadGame) {
			LoadGame ();
		} else {
			CreateTiles ();
			status = GameStatus.INITIALIZING;
		}
	}

	// Use this for initialization
	void Start () {
	}

	// Update is called once per frame
	void Update () {
		// An open dialog or the menu pauses both the state machine and input.
		if (isModal) {
			return;
		}
		if (menuPanel.activeSelf) {
			return;
		}
		// A second finger cancels both press and release, so multi-touch neither starts nor drops
		// a drag.
		bool isTouchDown = Input.touchCount > 1 ? false : Input.GetMouseButtonDown (0);
		bool isTouchUp = Input.touchCount > 1 ? false : Input.GetMouseButtonUp (0);
		switch (status) {
			case GameStatus.INITIALIZING:
			{
				isStartRoundReceived = false;
				SwappingTiles ();
				status = GameStatus.SHUFFLING;
				StartCoroutine (CheckObjectsHaveStopped ());
				break;
			}
			case GameStatus.DRAWING:
			case GameStatus.DRAWING_MORE:
			{
					myAvatarBorder.color = Color.yellow;
					opponentAvatarBorder.color = Color.white;
					DrawingTiles ();
					break;
			}
			case GameStatus.DRAWING_CPU:
			case GameStatus.DRAWING_MORE_CPU:
			{
					myAvatarBorder.color = Color.white;
					opponentAvatarBorder.color = Color.yellow;
					CPUDrawTile ();
					break;
			}
			case GameStatus.DRAWING_SENT:
			case GameStatus.START_ROUND_SENT:
			{
					myAvatarBorder.color = Color.white;
					opponentAvatarBorder.color = Color.yellow;
					NextTurn ();
					break;
			}
			case GameStatus.CLEANING_BONEYARD:
			{
				CleanBoneyard ();
				break;
			}
			case GameStatus.START_PLAYING:
			{
				StartPlaying ();
				break;
			}
			case GameStatus.START_ROUND:
			{
				StartRound ();
				break;
			}
			case GameStatus.MOVING:
			{
				MovingTile (false);
				break;
			}
			case GameStatus.PLAYING:
			{
					ChangeAvatarTurn ();
					if (!CheckGameOver ()) {
						Playing ();
					}
					break;
			}
			case GameStatus.WAITING_TURN:
			{
					ChangeAvatarTurn ();
					if (!CheckGameOver ()) {
						if (isPlayingWithCPU) {
							CPUPlaying ();
						} else {
							NextTurn ();
						}
					}
					break;
			}
			// WIN stays set after this frame, but ShowDialogBox raises isModal, so Update returns
			// early until OK applies nextStatus (CLOSE). gameOver skips FinishMatch when the
			// opponent already completed the challenge.
			case GameStatus.WIN:
			{
				nextMyTurn = false;
				nextStatus = GameStatus.CLOSE;
				bool iWin = false;
				if (myScore > opponentScore) {
					if (!isPlayingWithCPU) {
						iWin = true;
					}
					fireworks.gameObject.SetActive (true);
					// The dialog background is made transparent so the fireworks show through.
					Image dialog = modalDialog.GetComponent<Image> ();
					dialog.color = new Color (dialog.color.r, dialog.color.g, dialog.color.b, 0);
				} 
				if (!isPlayingWithCPU && !gameOver) {
					FinishMatch (iWin);
				}
				if (iWin) {
					ShowDialogBoxWin (winner + "\r\n" + finalScore, OnClickOKYes);
				} else {
					ShowDialogBoxWithString (winner + "\r\n" + finalScore, OnClickOKYes);
				}
				break;
			}
			case GameStatus.CANCEL:
			{
				if (!isPlayingWithCPU) {
					FinishMatch (false);
				}
				status = GameStatus.CLOSE;
				break;
			}
			// After a completion or cancel was sent, CLOSE checks each frame for COMPLETE or ERROR
			// before leaving the scene; any other status keeps it waiting.
			case GameStatus.CLOSE:
			{
				if (completeSent) {
					if (ChallengeManager.instance.CurrentStatus == ChallengeStatus.COMPLETE) {
						status = GameStatus.IDLE;
						SceneManager.LoadScene ("MenuScene");
					} else if (ChallengeManager.instance.CurrentStatus == ChallengeStatus.ERROR) {
						ShowDialogBox ("Error Canceling, please try again later...", delegate {
							modalDialog.SetActive (false);
							isModal = false;
						});
						status = GameStatus.IDLE;
					}
				} else {
					status = GameStatus.IDLE;
					SceneManager.LoadScene ("MenuScene");
				}
				break;
			}
		}
		// Input runs after the state switch. While input is locked, the own-tile animation
		// advances instead.
		if (canMove) {
			if (isDragging) {
				if (isTouchUp) {
					DropTile ();
				} else {
					DragTile ();
				}
			} else {
				if (isTouchDown) {
					StartDragging ();
				}
			}
		} else {
			if (moveTile) {
				MovingTile (true);
			}
		}
	}

	void InitGame() {
		isSoundOn = PlayerPrefs.GetString ("sound", "on") == "on";
		soundToggle.isOn = isSoundOn;
		gameMode = GameGlobal.GameMode;
		cpuLevel = GameGlobal.CPULevel;
		// Zero in GameGlobal means unset, which keeps the inspector values.
		if (GameGlobal.MaxScore != 0) {
			gameMaxScore = GameGlobal.MaxScore;
		}
		if (GameGlobal.MaxDouble != 0) {
			maxValue = GameGlobal.MaxDouble;
		}
		isPlayingWithCPU = GameGlobal.NumberOfPlayers < 2;
		bidCoins = GameGlobal.BidAmount;
		maxScoreText.text = LanguageManager.Instance.GetString ("to") + gameMaxScore;
		bidCoinsText.text = "¢ " + bidCoins;

		isFirstRound = true;
		// One tile per pip value: maxValue 6 deals 7 tiles each.
		tilesPerPerson = maxValue + 1;
		Transform tileholder = tableObject.transform.Find ("tileholder");
		zTileHolder = tileholder.position.z;
		if (gameMode == GameGlobal.GameModes.DRAW) {
			Transform tileholderfront = tableObject.transform.Find ("tileholderfront");
			// DRAW mode can make hands longer, so the rack is widened to 24.
			tileholder.localScale = new Vector3 (24, tileholder.localScale.y, tileholder.localScale.z);
			tileholderfront.localScale = tileholder.localScale;
		}
		tileHeight = prefabTile.GetComponent<BoxCollider> ().size.y;
		tileWidth = prefabTile.GetComponent<BoxCollider> ().size.x;
		// The left edge of the rack, shrunk by 5%. Example: width 1 and 7 tiles give -3.325.
		xTileHolder = -(tileWidth * tilesPerPerson) / 2f * 0.95f;
		plane.SetNormalAndPosition (Vector3.up, new Vector3(0, tileHeight + 4f, 0));
		string name = AccountController.Instance.UserName;
		name = ((name == string.Empty || name == "Offline") ? LanguageManager.Instance.GetString ("you") : GetShortName (name, 14));
		myDisplayName.text = name;
		if (UserManager.instance.profilePicture != null) {
			myAvatar.texture = UserManager.instance.profilePicture;
			myAvatar.color = Color.white;
		}
		if (!isPlayingWithCPU) {
			User opponent = ChallengeManager.instance.CurrentOpponent;
			if (opponent != null) {
				opponentDisplayName.text = GetShortName (opponent.DisplayName, 14);
				if (opponent.Picture != null) {
					opponentAvatar.texture = opponent.Picture;
					if (!string.IsNullOrEmpty (opponent.FacebookId)) {
						opponentAvatar.color = Color.white;
					}
				}
			} else {
				opponentDisplayName.text = LanguageManager.Instance.GetString("opponent");
			}
		}
		ShowMessage (string.Empty, string.Empty, string.Empty);
	}

	void AfterServerPlaying() {
		bool played = false;
		int higherDouble = -1;
		if (centerTile == null) {
			centerTile = GetDoubleWithHigherSet (opponentTiles, ref higherDouble) ?? GetTileWithHigherSet (opponentTiles);
			{
				TileBehaviour tile = centerTile.GetComponent<TileBehaviour> ();
				centerTile.transform.position = new Vector3 (centerTile.transform.position.x, tileHeight + tableHeight, centerTile.transform.position.z);
				centerTile.transform.rotation = Quaternion.Euler (0, 0, 0);
				centerTile.GetComponent<Rigidbody> ().isKinematic = true;
				centerTile.GetComponent<Collider> ().enabled = false;
				tableTiles.Add (centerTile);
				opponentTiles.Remove (centerTile);
				Vector3 tileTargetPositionnew = new Vector3 (0, tileHeight + tableHeight, 0);
				Vector3 tileTargetRotationnew = new Vector3 (-90, 0, 0);
			
				bool isDouble = tile.SideValue1 == tile.SideValue2;
				tileTargetRotationnew.z = (isDouble ? 0 : 90);
				valueFirst = tile.SideValue1;
				valueLast = tile.SideValue2;
				tileTargetPosition = tileTargetPositionnew;
				tileTargetRotation = tileTargetRotationnew;
				movingTile = centerTile;
				played = true;
			}
		} else {
			GameObject found = CPUFindBestTile (valueFirst, valueLast);
			if (found != null) {
				TileBehaviour tile = found.GetComponent<TileBehaviour> ();
				if (tile.SideValue1 == valueFirst || tile.SideValue2 == valueFirst) {
					found.transform.position = new Vector3 (found.transform.position.x, tileHeight + tableHeight, found.transform.position.z);
					found.transform.rotation = Quaternion.Euler (0, 0, 0);
					found.GetComponent<Rigidbody> ().isKinematic = true;
					found.GetComponent<Collider> ().enabled = false;
					GetTargetTransform (-1, tile.SideValue1, tile.SideValue2, false);
					valueFirst = (tile.SideValue1 == valueFirst ? tile.SideValue2 : tile.SideValue1);
					tableTiles.Insert (0, found);
					opponentTiles.Remove (found);
					movingTile = found;
					played = true;
				} else if (tile.SideValue1 == valueLast || tile.SideValue2 == valueLast) {
					found.transform.position = new Vector3 (found.transform.position.x, tileHeight + tableHeight, found.transform.position.z);
					found.transform.rotation = Quaternion.Euler (0, 0, 0);
					found.GetComponent<Rigidbody> ().isKinematic = true;
					found.GetComponent<Collider> ().enabled = false;
					GetTargetTransform (tableTiles.Count, tile.SideValue1, tile.SideValue2, false);
					valueLast = tile.SideValue1 == valueLast ? tile.SideValue2 : tile.SideValue1;
					tableTiles.Add (found);
					opponentTiles.Remove (found);
					movingTile = found;
					played = true;
				}
			}
		}
		if (!played)
		{
			if (tiles.Count == 0) {
				if (isSoundOn) {
					soundSource.PlayOneShot (passClip);
				}
				ShowMessage ("opponent passes", Color.yellow, valueFirst.ToString(), valueLast.ToString());
				status = GameStatus.IDLE;
				nextStatus = GameStatus.PLAYING;
				nextMyTurn = myTurn = true;
				ShowDialogBox ("opponent passes dlg", OnClickOKYes);
			} else {
				if (gameMode == GameGlobal.GameModes.DRAW) {
					status = GameStatus.DRAWING_MORE_CPU;
				}
			}
		} else {
			status = GameStatus.MOVING;
		}
	}

	/// <summary>
	/// A new challenge started while this scene is open. On this player's turn they are asked
	/// first; otherwise the switch happens at once. GameGlobal must be filled before
	/// PlayStartContinue because InitGame reads it.
	/// </summary>
	void PlayStart(string challengeInstanceId, User opponentUser) {
		if (myTurn) {
			ShowDialogBox ("want to switch", null, delegate {
				modalDialog.SetActive (false);
				isModal = false;
				if (ChallengeManager.instance.gameData != null) {
					GameGlobal.NumberOfPlayers = 2;
					GameGlobal.MaxDouble = ChallengeManager.instance.gameData.maxValue;
					GameGlobal.MaxScore = ChallengeManager.instance.gameData.gameMaxScore;
					ChallengeManager.instance.CurrentChallengeId = challengeInstanceId;
					ChallengeManager.instance.CurrentOpponent = opponentUser;
					challengeId = challengeInstanceId;
					PlayStartContinue ();
				}
			}, delegate {
				modalDialog.SetActive(false);
				isModal = false;
			});
		} else {
			if (ChallengeManager.instance.gameData != null) {
				GameGlobal.NumberOfPlayers = 2;
				GameGlobal.MaxDouble = ChallengeManager.instance.gameData.maxValue;
				GameGlobal.MaxScore = ChallengeManager.instance.gameData.gameMaxScore;
				ChallengeManager.instance.CurrentChallengeId = challengeInstanceId;
				ChallengeManager.instance.CurrentOpponent = opponentUser;
				challengeId = challengeInstanceId;
				PlayStartContinue ();
			}
		}
	}

	/// <summary>
	/// Destroys all tiles and resets every round and turn field before InitGame and the new game
	/// data run.
	/// </summary>
	void PlayStartContinue() {
		foreach (GameObject tile in tiles) {
			Destroy (tile);
		}
		tiles.Clear ();

		foreach(GameObject tile in myTiles ) {
			Destroy (tile);
		}
		myTiles.Clear ();

		foreach(GameObject tile in opponentTiles ) {
			Destroy (tile);
		}
		opponentTiles.Clear ();

		foreach(GameObject tile in tableTiles ) {
			Destroy (tile);
		}
		tableTiles.Clear ();
		movingTile = null;
		tileTargetPosition = Vector3.zero;
		tileTargetRotation = Vector3.zero;
		ownTileTargetPosition = Vector3.zero;
		ownTileTargetRotation = Vector3.zero;
		centerTile = null;
		isDragging = false;
		selectedTile = null;
		valueFirst = -1;
		valueLast = -1;
		originPosition = Vector3.zero;
		lastMovedTileName = string.Empty;
		canMove = false;
		moveTile = false;
		tilePlayed = false;
		myScore = 0;
		opponentScore = 0;
		playerStart = false;
		isTight = false;
		winner = string.Empty;
		finalScore = string.Empty;
		isStartRoundReceived = false;
		nextStatus = GameStatus.IDLE;
		nextMyTurn = false;
		isModal = false;
		canTurnAround = false;
		endPlayed = EndPlayed.NONE;
		afterDrawing = false;
		InitGame ();
		if(ChallengeManager.instance.gameData != null) {
			SetInitialGameData (ChallengeManager.instance.gameData);
		} else {
			Debug.Log ("Error: No Game Data");
		}
	}

	void RollbackTurn() {
		Debug.Log ("No connection, try turn again");
	}

	/// <summary>
	/// Alternates the border colour every 0.5 s for as long as myTurn stays true.
	/// </summary>
	IEnumerator BlinkOnTurn() {
		bool colorflag = true;
		while (myTurn) {
			if (colorflag) {
				myAvatarBorder.color = new Color (1f, 0.64f, 0);
			} else {
				myAvatarBorder.color = Color.yellow;
			}
			colorflag = !colorflag;
			yield return new WaitForSeconds (0.5f);
		}
	}

	/// <summary>
	/// Keeps maxSize - 1 characters and adds "...": 14 gives 13 characters plus the dots. name must
	/// not be null.
	/// </summary>
	string GetShortName(string name, int maxSize) {
		return name.Length > maxSize ? name.Substring (0, maxSize - 1) + "..." : name;
	}

	void ChallengeStartedCallback (string challengeInstanceId, string nextPlayer)
	{
		if (challengeId == challengeInstanceId) {
			if (nextPlayer == AccountController.Instance.uuId && status == GameStatus.WAITING_ACCEPT) {
				CreateTiles ();
				status = GameStatus.INITIALIZING;
			}
		}
	}

	/// <summary>
	/// Data for other challenges is ignored. A turn arriving while awaiting acceptance just starts
	/// dealing. One arriving in WAITING_START needs the tile set created before it is applied.
	/// </summary>
	void TurnTakenCallback (string challengeInstanceId, SerializableGameData sg)
	{
		if (challengeId == challengeInstanceId) {
			if (sg != null)
			{
				if (status == GameStatus.WAITING_ACCEPT) {
					CreateTiles ();
					status = GameStatus.INITIALIZING;
					return;
				}
				if (status == GameStatus.WAITING_START) {
					CreateTiles ();
					SetGameData (sg);
				} else {
					SetGameData (sg);
				}
			}
		} else {
			Debug.Log ("Other pending challenge turn taken");
		}
	}

	/// <summary>
	/// Creates a full set and moves each named tile into its hand; what stays in tiles is the
	/// boneyard. The data arrives already mirrored, so sg.myTiles are this player's tiles.
	/// </summary>
	void SetInitialGameData (SerializableGameData sg) {
		CreateTiles ();
		myTurn = true;
		if (sg.boneyardTiles.Count != 0) {
			foreach (SerializableTile tile in sg.boneyardTiles) {
				GameObject found = GameObject.Find (tile.name);
				if (found != null) {
					found.transform.position = tile.position;
					found.transform.rotation = Quaternion.Euler (tile.rotation);
				}
			}
			afterDrawing = false;
		} else {
			afterDrawing = true;
		}
		foreach(SerializableTile tile in sg.opponentTiles) {
			GameObject found = GameObject.Find (tile.name);
			if (found != null) {
				found.transform.position = tile.position;
				found.transform.rotation = Quaternion.Euler (tile.rotation);
				opponentTiles.Add (found);
				tiles.Remove (found);
			}
		}
		foreach(SerializableTile tile in sg.myTiles) {
			GameObject found = GameObject.Find (tile.name);
			if (found != null) {
				found.transform.position = tile.position;
				found.transform.rotation = Quaternion.Euler (tile.rotation);
				myTiles.Add (found);
				tiles.Remove (found);
			}
		}
		foreach(SerializableTile tile in sg.tableTiles) {
			GameObject found = GameObject.Find (tile.name);
			if (found != null) {
				found.transform.position = tile.position;
				found.transform.rotation = Quaternion.Euler (tile.rotation);
				tableTiles.Add (found);
				tiles.Remove (found);
			}
		}
		if (!string.IsNullOrEmpty (sg.centerTile)) {
			GameObject center = GameObject.Find (sg.centerTile);
			if (center != null) {
				centerTile = center;
			} else {
				Debug.Log ("center tile not found");
			}
		}
		// An empty boneyard in the data means dealing is over, so the leftover local tiles are
		// discarded.
		if (sg.boneyardTiles.Count == 0 && tiles.Count > 0) {
			foreach (GameObject tile in tiles) {
				Destroy (tile);
			}
			tiles.Clear ();
		}
		endPlayed = sg.endPlayed;
		isFirstRound = sg.isFirstRound;
		lastMovedTileName = sg.lastMovedTileName;
		myScore = sg.myScore;
		opponentScore = sg.opponentScore;
		myScoreText.text = myScore.ToString ();
		opponentScoreText.text = opponentScore.ToString ();
		if (tiles.Count != 0) {
			status = GameStatus.DRAWING;
		} else {
			if (sg.status == GameStatus.START_ROUND_SENT) {
				isStartRoundReceived = true;
			}
			if (sg.lastMovedTileName != string.Empty) {
				status = GameStatus.PLAYING;
			} else {
				if (sg.endPlayed == EndPlayed.NONE) {
					if (sg.centerTile == string.Empty) {
						ShowMessage ("you start round");
						canMove = true;
						status = GameStatus.PLAYING;
						myTurn = true;
					} else {
						ShowMessage ("opponent passes", Color.yellow, sg.valueFirst.ToString(), sg.valueLast.ToString());
						status = GameStatus.IDLE;
						nextStatus = GameStatus.PLAYING;
						nextMyTurn = myTurn = true;
						ShowDialogBox ("opponent passes dlg", OnClickOKYes);
					}
				}
			}
		}
		valueFirst = sg.valueFirst;
		valueLast = sg.valueLast;
		canMove = true;
	}

	void ChallengeDeclineCallback (string challengeInstanceId) {
		if (challengeId != challengeInstanceId) {
			return;
		}
		nextMyTurn = false;
		ShowDialogBox ("opponent declined", delegate {
			modalDialog.SetActive(false);
			isModal = false;
			status = GameStatus.CLOSE;
		});
	}

	void OnApplicationPause(bool pause)	{
	}

	void SetGameData(SerializableGameData sg) {
		afterDrawing = false;
		if (gameMode == GameGlobal.GameModes.BLOCK) {
			if (opponentTiles.Count == 0) {
				foreach (SerializableTile tile in sg.opponentTiles) {
					GameObject found = GameObject.Find (tile.name);
					if (found != null) {
						found.transform.position = tile.position;
						found.transform.rotation = Quaternion.Euler (tile.rotation);
						opponentTiles.Add (found);
						tiles.Remove (found);
					}
				}
			} 
			// In BLOCK mode, an empty boneyard in the data while local tiles remain means the deal
			// is over; CleanBoneyard destroys the leftovers.
			if (sg.boneyardTiles.Count == 0 && tiles.Count != 0) {
				afterDrawing = true;
				CleanBoneyard ();
			} else if (tiles.Count != 0) {
				foreach (SerializableTile tile in sg.boneyardTiles) {
					GameObject found = GameObject.Find (tile.name);
					if (found != null) {
						found.transform.position = tile.position;
						found.transform.rotation = Quaternion.Euler (tile.rotation);
					}
				}
				status = GameStatus.DRAWING;
			} else {
				if (sg.status == GameStatus.START_ROUND_SENT) {
					isStartRoundReceived = true;
				}
				if (sg.lastMovedTileName != string.Empty) {
					GameObject lastTile = GameObject.Find (sg.lastMovedTileName);
					// A last-moved tile already on the table was placed locally, so it is not
					// replayed and the turn comes to this player.
					if (lastTile != null && !tableTiles.Contains (lastTile)) {
						bool isMyTile = myTiles.Contains (lastTile);
						OpponentMove (lastTile, sg.endPlayed, isMyTile);
						if (sg.opponentTiles.Count != opponentTiles.Count) {
							// Removes at most one opponent tile missing from the data. The break
							// is needed because removing from the list inside foreach would throw
							// on the next iteration.
							foreach (GameObject removeTile in opponentTiles) {
								if (!sg.opponentTiles.Exists (x => x.name == removeTile.name)) {
									opponentTiles.Remove (removeTile);
									break;
								}
							}
						}
					} else {
						myTurn = true;
						status = GameStatus.PLAYING;
						ShowMessage("your turn", valueFirst.ToString(), valueLast.ToString());
					}
				} else if (sg.endPlayed == EndPlayed.NONE) {
					if (sg.centerTile == string.Empty) {
						ShowMessage ("you start round");
						canMove = true;
						status = GameStatus.PLAYING;
						myTurn = true;
					} else {
						ShowMessage ("opponent passes", Color.yellow, valueFirst.ToString(), valueLast.ToString());
						status = GameStatus.IDLE;
						nextStatus = GameStatus.PLAYING;
						nextMyTurn = myTurn = true;
						ShowDialogBox ("opponent passes dlg", OnClickOKYes);
					}
				} else {
					Debug.Log (sg);
					ShowMessage ("error receiving");
				}
			}
		} else {
			if (opponentTiles.Count == 0) {
				foreach (SerializableTile tile in sg.opponentTiles) {
					GameObject found = GameObject.Find (tile.name);
					if (found != null) {
						found.transform.position = tile.position;
						found.transform.rotation = Quaternion.Euler (tile.rotation);
						opponentTiles.Add (found);
						tiles.Remove (found);
					}
				}
			} else {
				// The opponent's hand is only refreshed when a new move is reported, so the same
				// data arriving twice changes nothing here.
				if (lastMovedTileName != sg.lastMovedTileName) {
					foreach (SerializableTile tile in sg.opponentTiles) {
						GameObject found = GameObject.Find (tile.name);
						if (found != null) {
							found.transform.position = tile.position;
							found.transform.rotation = Quaternion.Euler (tile.rotation);
							if (!opponentTiles.Contains (found)) {
								found.GetComponent<Rigidbody> ().isKinematic = false;
								opponentTiles.Add (found);
								if (tiles.Contains (found)) {
									tiles.Remove (found);
								}
							}
						}
					}
					if (sg.lastMovedTileName != string.Empty) {
						GameObject found = GameObject.Find (sg.lastMovedTileName);
						if (found != null && !opponentTiles.Contains (found)) {
							opponentTiles.Add (found);
							// A tile the opponent drew is dropped at the center of their rack and
							// left non-kinematic so it falls into place.
							found.transform.position = new Vector3 (0, dropHeight + 0.5f, -zTileHolder);
							if (tiles.Contains (found)) {
								tiles.Remove (found);
							}
							found.GetComponent<Rigidbody> ().isKinematic = false;
						}
					}
				}
			}
			if (sg.status != GameStatus.START_ROUND_SENT) {
				foreach (SerializableTile tile in sg.boneyardTiles) {
					GameObject found = GameObject.Find (tile.name);
					if (found != null) {
						if (tiles.Contains (found)) {
							// A boneyard tile past x -31 in the data has been parked off the
							// table, since CleanBoneyard parks from -32 leftward. If the local
							// copy is still on the table, the other side has just finished
							// drawing, so afterDrawing is raised for CleanBoneyard below. Parked
							// tiles turn kinematic so they stay at their height instead of
							// falling.
							if (tile.position.x < -31f) {
								if (found.transform.position.x > -31f) {
									afterDrawing = true;
								}
								found.GetComponent<Rigidbody> ().isKinematic = true;
							}
							// Positions are copied from the data, which is why CleanBoneyard skips
							// re-parking while afterDrawing is set.
							found.transform.position = tile.position;
							found.transform.rotation = Quaternion.Euler (tile.rotation);
						}
					}
				}
			}
			//if client poll ir refreshes when back to game
			if (sg.lastMovedTileName == string.Empty && tiles.Count > 0) {
				// Tile 0 still on the table (x above -31) means the boneyard has not been parked
				// yet, so dealing continues.
				if (tiles [0].transform.position.x > -31f) {
					status = GameStatus.DRAWING;
				}
			}
			if (afterDrawing) {
				CleanBoneyard ();
			} else if (status != GameStatus.DRAWING) {
				if (sg.status == GameStatus.START_ROUND_SENT) {
					isStartRoundReceived = true;
				}
				if (sg.lastMovedTileName != string.Empty) {
					GameObject lastTile = GameObject.Find (sg.lastMovedTileName);
					if (lastTile != null && !tableTiles.Contains (lastTile)) {
						bool isMyTile = myTiles.Contains (lastTile);
						OpponentMove (lastTile, sg.endPlayed, isMyTile);
						if (sg.opponentTiles.Count != opponentTiles.Count) {
							foreach (GameObject removeTile in opponentTiles) {
								if (!sg.opponentTiles.Exists (x => x.name == removeTile.name)) {
									opponentTiles.Remove (removeTile);
									break;
								}
							}
						}
					} else {
						myTurn = true;
						status = GameStatus.PLAYING;
						ShowMessage("your turn", valueFirst.ToString(), valueLast.ToString());
					}
				} else if (sg.endPlayed == EndPlayed.NONE) {
					if (sg.centerTile == string.Empty) {
						ShowMessage ("you start round");
						canMove = true;
						status = GameStatus.PLAYING;
						myTurn = true;
					} else {
						ShowMessage ("opponent passes", Color.yellow, valueFirst.ToString(), valueLast.ToString());
						status = GameStatus.IDLE;
						nextStatus = GameStatus.PLAYING;
						nextMyTurn = myTurn = true;
						ShowDialogBox ("opponent passes dlg", OnClickOKYes);
					}
				} else {
					ShowMessage ("error receiving");
				}
			}
		}
	}

	/// <summary>
	/// Replays a move reported by the other side at the given end. For CENTER the tile may come
	/// from this player's hand; it then animates as an own play, and on arrival the turn passes as
	/// after any own move.
	/// </summary>
	void OpponentMove(GameObject t, EndPlayed pos, bool isMyTile) {
		TileBehaviour tile = t.GetComponent<TileBehaviour> ();
		if (pos == EndPlayed.CENTER) {
			centerTile = t;
			originPosition = new Vector3 (t.transform.position.x, tileHeight + tableHeight, zTileHolder - 0.4f);
			t.transform.position = new Vector3 (t.transform.position.x, tileHeight + tableHeight, t.transform.position.z);
			t.GetComponent<Rigidbody> ().isKinematic = true;
			t.GetComponent<Collider> ().enabled = false;
			tableTiles.Add (t);
			int index = -1;
			if (isMyTile) {
				t.transform.rotation = Quaternion.Euler (0, 180, 0);
				index = myTiles.IndexOf (t);
				myTiles.Remove (t);
			} else {
				t.transform.rotation = Quaternion.Euler (0, 0, 0);
				opponentTiles.Remove (t);
			}
			Vector3 ttPosition = new Vector3 (0, tileHeight + tableHeight, 0);
			Vector3 ttRotation = new Vector3 (-90, 0, 0);

			bool isDouble = tile.SideValue1 == tile.SideValue2;
			ttRotation.z = (isDouble ? 0 : 90);
			valueFirst = tile.SideValue1;
			valueLast = tile.SideValue2;
			movingTile = t;
			if (isMyTile) {
				ownTileTargetPosition = ttPosition;
				ownTileTargetRotation = ttRotation;
				selectedTile = t;
				selectedIndex = index;
				ShowMessage ("you starting", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
				status = GameStatus.IDLE;
				moveTile = true;
				tilePlayed = true;
				canMove = false;
				myTurn = true;
			} else {
				tileTargetPosition = ttPosition;
				tileTargetRotation = ttRotation;
				movingTile = t;
				ShowMessage ("opponent playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
				status = GameStatus.MOVING;
			}
		} else {
			if (pos == EndPlayed.FIRST) {
				t.transform.position = new Vector3 (t.transform.position.x, tileHeight + tableHeight, t.transform.position.z);
				t.transform.rotation = Quaternion.Euler (0, 0, 0);
				t.GetComponent<Rigidbody> ().isKinematic = true;
				t.GetComponent<Collider> ().enabled = false;
				// The target is computed before the insert and before valueFirst changes (see
				// GetTargetTransform).
				GetTargetTransform (-1, tile.SideValue1, tile.SideValue2, false);
				valueFirst = (tile.SideValue1 == valueFirst ? tile.SideValue2 : tile.SideValue1);
				tableTiles.Insert (0, t);
				opponentTiles.Remove (t);
				movingTile = t;
				ShowMessage ("opponent playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
				status = GameStatus.MOVING;
			} else {
				if (pos == EndPlayed.LAST) {
					t.transform.position = new Vector3 (t.transform.position.x, tileHeight + tableHeight, t.transform.position.z);
					t.transform.rotation = Quaternion.Euler (0, 0, 0);
					t.GetComponent<Rigidbody> ().isKinematic = true;
					t.GetComponent<Collider> ().enabled = false;
					GetTargetTransform (tableTiles.Count, tile.SideValue1, tile.SideValue2, false);
					valueLast = (tile.SideValue1 == valueLast ? tile.SideValue2 : tile.SideValue1);
					tableTiles.Add (t);
					opponentTiles.Remove (t);
					movingTile = t;
					ShowMessage ("opponent playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
					status = GameStatus.MOVING;
				}
			}
		}
	}

	/// <summary>
	/// Builds the full set with i &lt;= j, so maxValue 6 gives 28 tiles: (n+1)(n+2)/2 for n =
	/// maxValue. The network and save code find tiles by their t_i_j names through GameObject.Find,
	/// so a set must exist before any received or saved data is applied.
	/// </summary>
	void CreateTiles() {
		tileHighlight.transform.position = new Vector3 (0, 0, 0);
		int column = 0;
		int row = 0;
		for (int i = 0; i <= maxValue; i++) {
			for (int j = i; j <= maxValue; j++) {
				GameObject myTile = Instantiate (prefabTile);
				Instantiate (prefabSides [i], myTile.transform);
				GameObject mySideTwo = Instantiate (prefabSides [j], myTile.transform);
				mySideTwo.transform.rotation = Quaternion.Euler (0, 0, 180);
				myTile.transform.position = new Vector3 (-scramblingStartLocationX + (myTile.GetComponent<BoxCollider> ().size.x + 0.1f) * column, dropHeight, -scramblingStartLocationY + (myTile.GetComponent<BoxCollider> ().size.y + 0.1f) * row);
				if (column >= 12) {
					row++;
					column = 0;
				}
				myTile.transform.Rotate (new Vector3 (90, 0, 0));
				TileBehaviour tile = myTile.GetComponent<TileBehaviour> ();
				tile.SideValue1 = (short)i;
				tile.SideValue2 = (short)j;
				myTile.name = "t_" + i + "_" + j;
				tiles.Add (myTile);
				column++;
			}
		}
		if (isSoundOn) {
			soundSource.PlayOneShot (shuffleClip);
		}
	}

	/// <summary>
	/// Waits until every Rigidbody in the scene sleeps, then starts dealing. The null check covers
	/// bodies destroyed while waiting.
	/// </summary>
	IEnumerator CheckObjectsHaveStopped() {
		//For optimization, this will only wait for existing Rigidbody Components that are on objects
		Rigidbody[] allrb = FindObjectsOfType (typeof(Rigidbody)) as Rigidbody[];
		foreach (Rigidbody rb in allrb) {
			while (rb != null && !rb.IsSleeping ()) { //Rigidbody is not sleeping = Moving
				yield return null;
			}
		}
		status = GameStatus.DRAWING;
	}

	/// <summary>
	/// completeSent is set first so CLOSE waits for the server's answer. A challenge never accepted
	/// is withdrawn; only OnExit sets previousStatus to WAITING_ACCEPT. Otherwise the result goes
	/// out as CompleteChallenge on this player's turn and CancelChallenge otherwise, with the
	/// winner's id.
	/// </summary>
	void FinishMatch(bool iWin) {
		completeSent = true;
		if (previousStatus == GameStatus.WAITING_ACCEPT) {
			ChallengeManager.instance.WithdrawChallenge (challengeId);
		} else if (myTurn) {
			if (iWin) {
				ChallengeManager.instance.CompleteChallenge (GetGameData (), challengeId, AccountController.Instance.uuId);
			} else {
				ChallengeManager.instance.CompleteChallenge (GetGameData (), challengeId, ChallengeManager.instance.CurrentOpponent.UserId);
			}
		} else {
			if (iWin) {
				ChallengeManager.instance.CancelChallenge (GetGameData (), challengeId, AccountController.Instance.uuId);
			} else {
				ChallengeManager.instance.CancelChallenge (GetGameData (), challengeId, ChallengeManager.instance.CurrentOpponent.UserId);
			}
		}
	}

	void ChangeAvatarTurn() {
		if (myTurn) {
			myAvatarBorder.color = Color.yellow;
			opponentAvatarBorder.color = Color.white;
			StartCoroutine (BlinkOnTurn ());
		} else {
			myAvatarBorder.color = Color.white;
			opponentAvatarBorder.color = Color.yellow;
		}
	}

	public void OnShareClick() {
		StartCoroutine (StartSharing ());
	}

	/// <summary>
	/// Waits frame by frame for Facebook to initialise and log in. The share button is hidden even
	/// when login failed.
	/// </summary>
	IEnumerator StartSharing() {
		while (!FacebookManager.Instance.IsInitialized) {
			yield return null;
		}
		FacebookManager.Instance.Login ();
		while (!FacebookManager.Instance.IsLoggedIn) {
			yield return null;
		}
		shareButton.gameObject.SetActive (false);
		if (!FacebookManager.Instance.IsLoggedInError) {
			FacebookManager.Instance.Share (
				string.Format(LanguageManager.Instance.GetString("share title"), bidCoins),
				LanguageManager.Instance.GetString("share desc")
			);
		}
	}

	/// <summary>
	/// gameOver keeps the WIN state from sending its own completion.
	/// </summary>
	void CompleteChallengeCallback(string challengeInstanceId, SerializableGameData sg) {
		//if game is over the CLOSE button is already pressed
		if (!completeSent && challengeId == challengeInstanceId) {
			gameOver = true;
			SetGameData (sg);
			if (sg.status == GameStatus.CANCEL) {
				ShowDialogBox ("Opponent left the game, you win", delegate {
					modalDialog.SetActive (false);
					isModal = false;
					status = GameStatus.CLOSE;
				});
			}
		}
	}

	/// <summary>
	/// canMove must be read before status is overwritten: after DRAWING_SENT input stays locked,
	/// while other sends unlock it.
	/// </summary>
	void NextTurn() {
		ChallengeManager.instance.NextTurn (GetGameData (), challengeId);
		canMove = status != GameStatus.DRAWING_SENT;
		status = GameStatus.IDLE;
	}

	/// <summary>
	/// Moves a random tile to the end tiles.Count times, then swaps positions at random and kicks
	/// each tile. Integer Random.Range excludes the upper bound, so x and y are -1, 0 or 1, and
	/// each axis gets an impulse of 0 or 12.
	/// </summary>
	void SwappingTiles() {
		for (int i = 0; i < tiles.Count; i++) {
			int r = UnityEngine.Random.Range (0, tiles.Count);
			GameObject obj = tiles [r];
			tiles.RemoveAt (r);
			tiles.Add (obj);
		}
		int maxLeave = tiles.Count;
		for (int i = 0; i < maxLeave; i++) {
			int r = UnityEngine.Random.Range (0, tiles.Count);
			int x = UnityEngine.Random.Range (-1, 2);
			int y = UnityEngine.Random.Range (-1, 2);
			GameObject objA = tiles [r];
			Vector3 aPosition = objA.transform.position;
			GameObject objB = tiles [i];
			objA.transform.position = objB.transform.position;
			objB.transform.position = aPosition;
			objB.GetComponent<Rigidbody> ().AddForce (new Vector3 (x, 0, y) * 12, ForceMode.Impulse);
		}
	}

	/// <summary>
	/// Once the hand reaches 12 tiles, the front camera tilts and rises for each extra tile.
	/// Example: 15 tiles give pitch 41.6 + 3 × 1.24 = 45.32, height 17.8 + 3 × 1.14 = 21.22 and z
	/// -23.0.
	/// </summary>
	void MoveCameraToSeeAllTiles() {
		float initialY = 17.8f;
		float initialZ = -22.7f;
		float initialX = 41.6f;
		if (myTiles.Count >= 12) {
			frontCamera.transform.rotation = Quaternion.Euler (initialX + (myTiles.Count - 12f) * 1.24f, 0f, 0f);
			frontCamera.transform.position = new Vector3 (0f, initialY + (myTiles.Count - 12f) * 1.14f, initialZ - (myTiles.Count - 12f) * 0.1f);
		}
	}

	/// <summary>
	/// DRAWING deals until the hand holds tilesPerPerson tiles; DRAWING_MORE draws single tiles
	/// while the player has nothing playable.
	/// </summary>
	void DrawingTiles() {
		canMove = false;
		if (status != GameStatus.DRAWING_MORE) {
			lastMovedTileName = string.Empty;
			if ((tilesPerPerson - myTiles.Count) == 1) {
				ShowMessage ("draw 1");
			} else {
				ShowMessage ("draw", (tilesPerPerson - myTiles.Count).ToString ());
			}
		} else {
			ShowMessage ("draw a tile");
		}
		if (Input.GetMouseButtonDown (0)) {
			if (frontCamera.enabled) {
				RaycastHit hit;
				Ray ray = Camera.main.ScreenPointToRay (Input.mousePosition);
				if (Physics.Raycast (ray, out hit))
				{
					GameObject selection = hit.collider.gameObject;
					if (tiles.Contains(selection)) {
						if (isSoundOn) {
							soundSource.PlayOneShot (drawClip);
						}
						if (status == GameStatus.DRAWING_MORE) {
							float xpos = 0;
							// Extra tiles go alternately to the left and right ends so the row
							// stays roughly centred; this needs a non-empty hand.
							if (myTiles.Count % 2 == 0) {
								xpos = myTiles [0].transform.position.x - (tileWidth + 0.1f);
								myTiles.Insert (0, selection);
							} else {
								xpos = myTiles [myTiles.Count - 1].transform.position.x + (tileWidth + 0.1f);
								myTiles.Add (selection);
							}
							selection.GetComponent<Rigidbody> ().isKinematic = false;
							selection.transform.position = new Vector3 (xpos, dropHeight + 0.2f, zTileHolder - 0.4f);
							selection.transform.rotation = Quaternion.Euler (0, 180, 0);
							tiles.Remove (selection);
							MoveCameraToSeeAllTiles ();
							TileBehaviour tile = selection.GetComponent<TileBehaviour> ();
							// A playable draw stops drawing: the boneyard slides away and
							// SlideTiles sets PLAYING. An empty boneyard also returns to PLAYING,
							// where Playing passes.
							if (tile.SideValue1 == valueFirst || tile.SideValue2 == valueFirst || tile.SideValue1 == valueLast || tile.SideValue2 == valueLast) {
								status = GameStatus.IDLE;
								StartCoroutine (SlideTiles (false));
								ShowMessage ("your turn", valueFirst.ToString (), valueLast.ToString ());
							} else if (tiles.Count == 0) {
								status = GameStatus.PLAYING;
							}
						} else {
							selection.transform.position = new Vector3 (xTileHolder + myTiles.Count * (tileWidth + 0.1f), dropHeight + 0.2f, zTileHolder - 0.4f);
							selection.transform.rotation = Quaternion.Euler (0, 180, 0);
							myTiles.Add (selection);
							tiles.Remove (selection);
							if (myTiles.Count >= tilesPerPerson) {
								if (isPlayingWithCPU) {
									status = GameStatus.DRAWING_CPU;
								} else {
									myTurn = false;
									// The side that finishes dealing second parks or discards the
									// boneyard and leaves the first round; the first side only
									// waits.
									if (opponentTiles.Count > 0) {
										CleanBoneyard ();
										if (gameMode == GameGlobal.GameModes.BLOCK) {
											foreach (GameObject obj in tiles) {
												Destroy (obj);
											}
											tiles.Clear ();
										} else {
											int indexb = 0;
											float xpos = -32f - ((tileWidth + 0.1f) * tiles.Count);  //-32 just outside the left side of the table
											foreach (GameObject obj in tiles) {
												obj.GetComponent<Rigidbody> ().isKinematic = true;
												obj.transform.rotation = Quaternion.Euler (30, 0, 0);
												obj.transform.position = new Vector3 (xpos + ((obj.GetComponent<BoxCollider> ().size.x + 0.1f) * indexb), 5.5f, zTileHolder + 3f);
												indexb++;
											}
										}
										isFirstRound = false;
										ShowMessage ("updating opponent");
									} else {
										ShowMessage ("waiting opponent draw");
									}
									// Update turns DRAWING_SENT into NextTurn, which sends the
									// hand and keeps input locked.
									status = GameStatus.DRAWING_SENT;
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Advances one tile 0.9 units per frame toward its target. isOwn picks the local player's tile
	/// and target pair; otherwise the opponent's or CPU's pair is used. The step is per frame, so
	/// speed follows the frame rate.
	/// </summary>
	void MovingTile(bool isOwn) {
		GameObject tileToMove = null;
		Vector3 targetPos = Vector3.zero;
		Vector3 targetRot = Vector3.zero;
		if (isOwn) {
			tileToMove = selectedTile;
			targetPos = ownTileTargetPosition;
			targetRot = ownTileTargetRotation;
		} else {
			tileToMove = movingTile;
			targetPos = tileTargetPosition;
			targetRot = tileTargetRotation;
		}
		if (tileToMove != null) {
			tileToMove.transform.position = Vector3.MoveTowards (tileToMove.transform.position, targetPos, 0.9f);
			// The exact comparison holds because MoveTowards returns the target itself once it is
			// within one step.
			if (tileToMove.transform.position == targetPos) {
				tileToMove.transform.rotation = Quaternion.Euler (targetRot);
				// A target equal to the origin in x and z means a rejected drop is returning, so
				// the tile goes back to rack height rather than the table.
				if (targetPos.z == originPosition.z && targetPos.x == originPosition.x) {
					tileToMove.transform.position = new Vector3 (targetPos.x, dropHeight + 0.2f, zTileHolder - 0.4f);
				} else {
					tileToMove.transform.position = new Vector3 (targetPos.x, tableHeight, targetPos.z);
					tileHighlight.transform.position = new Vector3 (tileToMove.transform.position.x, 2.71f, tileToMove.transform.position.z);
					tileHighlight.transform.rotation = Quaternion.Euler(0, targetRot.z - 90f, 0);
				}
				if (isSoundOn) {
					soundSource.PlayOneShot (tileClip);
				}
				// Physics and collider come back on only on arrival; they were switched off for
				// the flight.
				tileToMove.GetComponent<Rigidbody> ().isKinematic = false;
				tileToMove.GetComponent<Collider> ().enabled = true;
				tileToMove.GetComponent<TileBehaviour> ().stopMoving = true;
				lastMovedTileName = tileToMove.name;
				if (isOwn) {
					selectedTile = null;
					moveTile = false;
					canMove = true;
				} else {
					canMove = true;
					movingTile = null;
				}

				// Only a tile this player played on their turn hands the turn over. A rejected
				// drop has tilePlayed false and leaves the turn as it was.
				if (isOwn && tilePlayed && myTurn) { //if player played a tile and movement is from player
					if (myTiles.Count > 0) {
						// Re-centres the rack after the played tile left; selectedIndex still
						// holds its former slot.
						ShiftTiles (selectedIndex, -1);
					}
					myTurn = false;
					tilePlayed = false;
					afterDrawing = false;
					status = GameStatus.WAITING_TURN;
					ShowMessage ("waiting turn", valueFirst.ToString (), valueLast.ToString ());
				} else if (!isOwn && !myTurn) {
						// After a draw, the opponent's arrival does not give the turn. The status
						// returns to WAITING_TURN, which sends the state online or lets the CPU
						// act again.
						if (afterDrawing) {
							ShowMessage ("updating");
							afterDrawing = false;
							status = GameStatus.WAITING_TURN;
						} else {
							myTurn = true;
							status = GameStatus.PLAYING;
							ShowMessage ("your turn", valueFirst.ToString (), valueLast.ToString ());
						}
				}
			}
		}
	}

	/// <summary>
	/// Only tiles in the own hand can be picked, and only while frontCamera is enabled. Physics and
	/// collider stay off during the drag so later raycasts and other tiles ignore it.
	/// </summary>
	void StartDragging() {
		if (!isDragging) {
			selectedTile = GetSelectedTile ();
			if (selectedTile != null) {
				canTurnAround = true;
				selectedIndex = myTiles.IndexOf (selectedTile);
				originPosition = new Vector3 (selectedTile.transform.position.x, tileHeight + tableHeight, zTileHolder - 0.4f);
				isDragging = true;
				selectedTile.transform.rotation = Quaternion.Euler (0, 180, 0); 
				selectedTile.GetComponent<Rigidbody> ().isKinematic = true;
				selectedTile.GetComponent<Collider> ().enabled = false;
			}
		}
	}

	/// <summary>
	/// Dragging to within 10 pixels of the screen bottom flips the tile once per drag. Both face
	/// children turn 180 and SideValue1/2 swap, so later placement code sees the new order.
	/// </summary>
	void DragTile() {
		if (isDragging && frontCamera.enabled) {
			if (canTurnAround) {
				if (Input.mousePosition.y <= 10f) {
					selectedTile.transform.GetChild (0).transform.Rotate (0f, 0f, 180f);
					selectedTile.transform.GetChild (1).transform.Rotate (0f, 0f, 180f);
					TileBehaviour tile = selectedTile.GetComponent<TileBehaviour> ();
					short sv = tile.SideValue2;
					tile.SideValue2 = tile.SideValue1;
					tile.SideValue1 = sv;
					canTurnAround = false;
				}
			}
			Ray ray = Camera.main.ScreenPointToRay (Input.mousePosition);
			float distance;
			// The tile follows the cursor on the horizontal plane set in InitGame at tileHeight +
			// 4.
			plane.Raycast (ray, out distance);
			Vector3 pos = ray.GetPoint (distance);
			selectedTile.transform.position = pos;
		}
	}

	/// <summary>
	/// With to &gt;= 0, slides the tiles between to and from by one slot (tileWidth + 0.1) into the
	/// gap left by the moved tile. With to = -1, a tile has left the hand: tiles from index from
	/// onward move half a slot left and earlier ones half a slot right, keeping the row centred.
	/// Example with width 1: each moves 0.55. Out-of-range indexes are caught and only logged.
	/// </summary>
	void ShiftTiles(int from, int to) {
		try {
			if (to > -1) {
				if (from > to) {
					for (int i = to; i < from; i++) {
						myTiles [i].transform.position = new Vector3 (myTiles [i].transform.position.x + (tileWidth) + 0.1f, myTiles [i].transform.position.y, myTiles [i].transform.position.z);
					}
				} else {
					for (int i = to; i > from; i--) {
						myTiles [i].transform.position = new Vector3 (myTiles [i].transform.position.x - (tileWidth) - 0.1f, myTiles [i].transform.position.y, myTiles [i].transform.position.z);
					}
				}
			} else {
				for (int i = from; i < myTiles.Count; i++) {
					myTiles [i].transform.position = new Vector3 (myTiles [i].transform.position.x - ((tileWidth) / 2f) - 0.05f, myTiles [i].transform.position.y, myTiles [i].transform.position.z);
				}
				for (int i = from - 1; i >= 0; i--) {
					myTiles [i].transform.position = new Vector3 (myTiles [i].transform.position.x + ((tileWidth) / 2f) + 0.05f, myTiles [i].transform.position.y, myTiles [i].transform.position.z);
				}
			}
		} catch (Exception e) {
			Debug.Log (e.ToString ());
		}
	}

	/// <summary>
	/// Returns the index of another hand tile whose x range (centre ± half width) contains x;
	/// otherwise it returns selectedIndex, meaning no move.
	/// </summary>
	int FindToTile(float x) {
		for (int i = 0; i < myTiles.Count; i++) {
			if (i != selectedIndex) {
				if (x >= myTiles [i].transform.position.x - ((tileWidth) / 2f)) {
					if (x <= myTiles [i].transform.position.x + ((tileWidth) / 2f)) {
						return i;
					}
				}
			}
		}
		return selectedIndex;
	}

	/// <summary>
	/// Releasing past the rack (z greater than zTileHolder) on this player's turn tries to play the
	/// tile; any other release reorders the hand.
	/// </summary>
	void DropTile() {
		if (isDragging) {
			isDragging = false;
			if (selectedTile.transform.position.z > zTileHolder && myTurn) { //can be played
				tilePlayed = true;
				TileBehaviour tile = selectedTile.GetComponent<TileBehaviour> ();
				movingTile = selectedTile;
				if (tableTiles.Count > 0) {
					if (tile.SideValue1 == valueFirst || tile.SideValue1 == valueLast || tile.SideValue2 == valueFirst || tile.SideValue2 == valueLast) {
						if (tile.SideValue1 == valueFirst || tile.SideValue2 == valueFirst) {
							if (tile.SideValue1 == valueLast || tile.SideValue2 == valueLast) {
								// A tile that fits both ends goes to the end it was dropped nearer
								// to.
								if (Vector3.Distance (selectedTile.transform.position, tableTiles[0].transform.position) <= Vector3.Distance(selectedTile.transform.position, tableTiles[tableTiles.Count - 1].transform.position)) {
									endPlayed = EndPlayed.FIRST;
									GetTargetTransform (-1, tile.SideValue1, tile.SideValue2, true);
									// The new open end is the tile's other side. Example:
									// valueFirst 3 and tile 3-5 gives 5; a double leaves it
									// unchanged.
									valueFirst = (tile.SideValue1 == valueFirst ? tile.SideValue2 : tile.SideValue1);
									tableTiles.Insert (0, selectedTile);
								} else {
									endPlayed = EndPlayed.LAST;
									GetTargetTransform (tableTiles.Count, tile.SideValue1, tile.SideValue2, true);
									valueLast = (tile.SideValue1 == valueLast ? tile.SideValue2 : tile.SideValue1);
									tableTiles.Add (selectedTile);
								}
								myTiles.Remove (selectedTile);
							} else {
								endPlayed = EndPlayed.FIRST;
								GetTargetTransform (-1, tile.SideValue1, tile.SideValue2, true);
								valueFirst = (tile.SideValue1 == valueFirst ? tile.SideValue2 : tile.SideValue1);
								tableTiles.Insert (0, selectedTile);
								myTiles.Remove (selectedTile);
								ShowMessage ("playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
							}
						} else {
							endPlayed = EndPlayed.LAST;
							GetTargetTransform (tableTiles.Count, tile.SideValue1, tile.SideValue2, true);
							valueLast = (tile.SideValue1 == valueLast ? tile.SideValue2 : tile.SideValue1);
							tableTiles.Add (selectedTile);
							myTiles.Remove (selectedTile);
							ShowMessage ("playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
						}
					} else {
						// An invalid tile is animated back to where the drag started, and no turn
						// is spent.
						ownTileTargetPosition = originPosition;
						ownTileTargetRotation = new Vector3 (180, 0, 0);
						tilePlayed = false;
						ShowMessage ("invalid", valueFirst.ToString(), valueLast.ToString());
					}
				} else {
					// On an empty table any tile opens the line at the origin. A double lies
					// crosswise (z rotation 0); other tiles lie along the line (90).
					Vector3 ttPosition = new Vector3 (0, tileHeight + tableHeight, 0);
					Vector3 ttRotation = new Vector3 (-90, 0, 0);

					endPlayed = EndPlayed.CENTER;

					bool isDouble = tile.SideValue1 == tile.SideValue2;
					ttRotation.z = (isDouble ? 0 : 90);
					valueFirst = tile.SideValue1;
					valueLast = tile.SideValue2;

					centerTile = selectedTile;
					tableTiles.Add (selectedTile);
					myTiles.Remove (selectedTile);
					ownTileTargetPosition = ttPosition;
					ownTileTargetRotation = ttRotation;
					ShowMessage ("playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
				}
				canMove = false;
				moveTile = true;
				MoveCameraToSeeAllTiles ();
			} else { //can't be played need to reorder the tiles
				// Reordering uses the slot under the drop point, or the tile's own slot when none
				// is hit.
				int destIndex = FindToTile (selectedTile.transform.position.x);
				tilePlayed = false;
				if (selectedIndex != destIndex) {
					selectedTile.transform.position = new Vector3 (myTiles [destIndex].transform.position.x, dropHeight + 0.2f, zTileHolder - 0.4f);
					// Neighbours are shifted before the list changes because ShiftTiles indexes
					// myTiles in its old order.
					ShiftTiles (selectedIndex, destIndex);
					myTiles.RemoveAt (selectedIndex);
					myTiles.Insert (destIndex, selectedTile);
				} else {
					selectedTile.transform.position = new Vector3(originPosition.x, dropHeight + 0.2f, zTileHolder - 0.4f);
				}
				selectedTile.GetComponent<Rigidbody> ().isKinematic = false;
				selectedTile.GetComponent<Collider> ().enabled = true;
			}
		}
	}

	/// <summary>
	/// Computes where a tile joining the line lands. loc is -1 for the first end, whose neighbour
	/// is tableTiles[0], or tableTiles.Count for the last end, whose neighbour is the last tile. It
	/// must run before the tile is inserted into tableTiles and before valueFirst/valueLast change,
	/// because the neighbour index and whichValue read the current state. isOwn selects which
	/// target pair receives the result.
	/// </summary>
	void GetTargetTransform(int loc, int val1, int val2, bool isOwn) {
		int indexCenter = (loc == -1 ? 0 : (loc - 1));
		Vector3 target = tableTiles [indexCenter].transform.position;
		Vector3 tileRotation = new Vector3 (-90, 0, 0);
		TileBehaviour tilecenter = tableTiles [indexCenter].GetComponent<TileBehaviour> ();
		bool isDoubleOwn = (val1 == val2);
		bool isDoubleActual = tilecenter.SideValue1 == tilecenter.SideValue2;
		// Offset of the new slot from the center tile. Example: five tiles with the center at
		// index 2; playing the last end gives 5 - 2 = 3, playing the first end gives -1 - 2 = -3.
		// The offset decides which direction list applies.
		int index = loc - tableTiles.IndexOf(centerTile);
		int whichValue = (loc == -1 ? valueFirst : valueLast);
		// Spacing is half the neighbour's length plus half the new tile's length plus a 0.1 gap. A
		// double is measured by its width because it lies crosswise (z rotation 0). Example with
		// width 1 and height 2: plain next to plain shifts 1 + 1 + 0.1 = 2.1.
		if (Array.Exists (upDir, item => item == index)) {
			target.x -= (isDoubleActual ? tileWidth : tileHeight) / 2;
			target.x -= (isDoubleOwn ? tileWidth : tileHeight) / 2;
			target.x -= 0.1f;
			target.y = tileHeight + tableHeight;
			// The z rotation depends on which side of the tile equals the open end; a double
			// always gets 0.
			tileRotation.z = (isDoubleOwn ? 0 : whichValue == val1 ? -90 : 90); //always straight 
		} else {
			if (Array.Exists (cornerDir1, item => item == index)) {
				// The sign of the offset is 1 on the positive side of the center and -1 on the
				// negative side; it sets the z shift.
				int direction = Math.Sign (index); //number is positive = 1 negative = -1
				// Only offsets -5 and 15 shift toward -x; the rest of cornerDir1 shift toward +x.
				int xdir = (index == -5 || index == 15 ? -1 : 1); //horizontal transpose to left
				target.x += ((isDoubleActual ? tileWidth : tileHeight) / 2) * xdir;
				target.x += (tileWidth / 2) * xdir;
				target.x += 0.1f * xdir;
				target.y = tileHeight + tableHeight;
				target.z += (tileWidth / 2) * direction;
				// Example: direction 1 gives 0 or 180 degrees, direction -1 gives -180 or 0,
				// depending on which side matches the open end.
				tileRotation.z = (whichValue == val1 ? (direction - 1) : (direction + 1)) * 90;
			} else if (Array.Exists (cornerDir2, item => item == index)) {
				int direction = Math.Sign (index); //number is positive = 1 negative = -1
				target.y = tileHeight + tableHeight;
				// Moves a full tile length along z from the neighbour, with no x shift.
				target.z += tileHeight * direction;
				tileRotation.z = (whichValue == val1 ? (direction - 1) : (direction + 1)) * 90;
			} else {
				if (Array.Exists (firstDownDir, item => item == index)) {
					target.x += tileWidth / 2;
					target.x += (isDoubleOwn ? tileWidth : tileHeight) / 2;
					target.x += 0.1f;
					target.z += tileWidth / 2 * Math.Sign(index);
					target.y = tileHeight + tableHeight;
					tileRotation.z = (isDoubleOwn ? 0 : whichValue == val1 ? 90 : -90);
				} else {
					if (Array.Exists (firstUpDir, item => item == index)) {
						target.x -= tileWidth / 2;
						target.x -= (isDoubleOwn ? tileWidth : tileHeight) / 2;
						target.x -= 0.1f;
						target.z += tileWidth / 2 * Math.Sign(index);
						target.y = tileHeight + tableHeight;
						tileRotation.z = (isDoubleOwn ? 0 : whichValue == val1 ? -90 : 90);
					} else {
						// Offsets in no list extend the line toward +x, while upDir offsets extend
						// it toward -x.
						target.x += (isDoubleActual ? tileWidth : tileHeight) / 2;
						target.x += (isDoubleOwn ? tileWidth : tileHeight) / 2;
						target.x += 0.1f;
						target.y = tileHeight + tableHeight;
						tileRotation.z = (isDoubleOwn ? 0 : whichValue == val1 ? 90 : -90); 
					}
				}
			}
		}
		if (isOwn) {
			ownTileTargetPosition = target;
			ownTileTargetRotation = tileRotation;
		} else {
			tileTargetPosition = target;
			tileTargetRotation = tileRotation;
		}
	}

	GameObject GetSelectedTile() {
		GameObject returnValue = null;
		if (frontCamera.enabled) {
			RaycastHit hit;
			Ray ray = Camera.main.ScreenPointToRay (Input.mousePosition);
			if (Physics.Raycast (ray, out hit) && myTiles.Contains(hit.collider.gameObject)) {
				returnValue = hit.collider.gameObject;
			}
		}
		return returnValue;
	}

	/// <summary>
	/// BLOCK mode discards the boneyard. DRAW mode parks it off the table unless afterDrawing shows
	/// it was already placed from received data. The first round then goes to START_PLAYING; later
	/// rounds are opened by the previous round's winner.
	/// </summary>
	void CleanBoneyard() {
		if (gameMode == GameGlobal.GameModes.BLOCK) {
			foreach (GameObject obj in tiles) {
				Destroy (obj);
			}
			tiles.Clear ();
		} else if (!afterDrawing) {
			int index = 0;
			// The parked row ends just left of x -32. With 14 tiles of width 1 it starts at -32 -
			// 15.4 = -47.4. SetGameData and SlideTiles rely on these x values.
			float xpos = -32f - ((tileWidth + 0.1f) * tiles.Count);
			foreach (GameObject obj in tiles) {
				obj.GetComponent<Rigidbody> ().isKinematic = true;
				obj.transform.rotation = Quaternion.Euler (30, 0, 0);
				obj.transform.position = new Vector3 (xpos + ((obj.GetComponent<BoxCollider>().size.x + 0.1f) * index), 5.5f, zTileHolder + 3f);
				index++;
			}
		}
		if (isFirstRound) {
			status = GameStatus.START_PLAYING;
		} else {
			if (playerStart) {
				myTurn = true;
				ShowMessage ("you start round");
				canMove = true;
				status = GameStatus.PLAYING;
			} else {
				myTurn = false;
				if (isPlayingWithCPU) {
					ShowMessage ("cpu starts", Color.white, "", "");
				} else {
					ShowMessage ("opponent starts", Color.white, "", "");
				}
				canMove = true;
				endPlayed = EndPlayed.NONE;
				lastMovedTileName = string.Empty;
				status = GameStatus.WAITING_TURN;
			}
		}
		isFirstRound = false;
	}

	/// <summary>
	/// Keeps the highest double above the incoming higherDouble. Passing the value from one call
	/// into the next lets the second list win only with a strictly higher double.
	/// </summary>
	GameObject GetHigherDouble(List<GameObject> tileList, ref int higherDouble) {
		GameObject returnValue = null;
		foreach (GameObject obj in tileList) {
			TileBehaviour t = obj.GetComponent<TileBehaviour> ();
			if (t.SideValue1 == t.SideValue2 && t.SideValue1 > higherDouble) {
				higherDouble = t.SideValue1;
				returnValue = obj;
			}
		}
		return returnValue;
	}

	/// <summary>
	/// Chooses the double whose value appears on the most hand tiles, the double itself included;
	/// earlier doubles win ties. Returns null when the hand has no double.
	/// </summary>
	GameObject GetDoubleWithHigherSet(List<GameObject> tileList, ref int higherDouble) {
		GameObject returnValue = null;
		int valueTotal = -1;
		foreach (GameObject obj in tileList) {
			TileBehaviour tb = obj.GetComponent<TileBehaviour> ();
			if (tb.SideValue1 == tb.SideValue2) {
				int countVal = CountTilesWithValue (tileList, tb.SideValue1);
				if (countVal > valueTotal) {
					valueTotal = countVal;
					higherDouble = tb.SideValue1;
					returnValue = obj;
				}
			}
		}
		return returnValue;
	}

	/// <summary>
	/// Finds the value on the most tiles (lowest value on ties), then the tile holding it whose
	/// other side is most common. Example: hand 2-5, 2-6, 1-5 picks value 2, then 2-5 because 5
	/// appears twice. Returns null for an empty list.
	/// </summary>
	GameObject GetTileWithHigherSet(List<GameObject> tileList) {
		GameObject returnValue = null;

		int valueTotal = 0;
		int valueReference = 0;
		int higherValue = 0;
		for (int i = 0; i <= maxValue; i++) {
			int count = CountTilesWithValue (tileList, i);
			if (count > higherValue) {
				higherValue = count;
				valueReference = i;
			}
		}

		foreach (GameObject obj in tileList) {
			TileBehaviour tb = obj.GetComponent<TileBehaviour> ();
			if (tb.SideValue1 == valueReference || tb.SideValue2 == valueReference) {
				int countVal = CountTilesWithValue (tileList, tb.SideValue1 == valueReference ? tb.SideValue2 : tb.SideValue1);
				if (countVal > valueTotal) {
					valueTotal = countVal;
					returnValue = obj;
				}
			}
		}
		return returnValue;
	}

	/// <summary>
	/// The first round opens with the highest double in either hand. The opponent's hand is checked
	/// first, so this player's double is taken only when strictly higher, and only then does myTurn
	/// become true. With no doubles anywhere, this player opens with any tile.
	/// </summary>
	void StartPlaying () {
		int higherDouble = -1;
		GameObject found = null;
		endPlayed = EndPlayed.CENTER;
		found = GetHigherDouble(opponentTiles, ref higherDouble);
		GameObject result = GetHigherDouble(myTiles, ref higherDouble);
		if (result != null) {
			found = result;
			myTurn = true;
		}
		if (found != null) {
			tileTargetPosition = new Vector3 (0, tileHeight + tableHeight, 0);
			tileTargetRotation = new Vector3 (-90, 0, 0);
			originPosition = new Vector3 (found.transform.position.x, tileHeight + tableHeight, zTileHolder - 0.4f);
			found.transform.rotation = Quaternion.Euler (0, 180, 0);
			// Lifted 5 units before flying to the center.
			found.transform.position = new Vector3 (found.transform.position.x, found.transform.position.y + 5, found.transform.position.z);
			centerTile = found;
			found.GetComponent<Rigidbody> ().isKinematic = true;
			found.GetComponent<Collider> ().enabled = false;
			if (myTurn) {
				ownTileTargetPosition = tileTargetPosition;
				ownTileTargetRotation = tileTargetRotation;
				selectedIndex = myTiles.IndexOf (found);
				myTiles.Remove (found);
				selectedTile = found;
				ShowMessage ("you start", higherDouble.ToString());
				tableTiles.Add (found);
				valueFirst = valueLast = higherDouble;
				status = GameStatus.IDLE;
				moveTile = true;
				tilePlayed = true;
				canMove = false;
			} else {
				moveTile = false;
				opponentTiles.Remove (found);
				movingTile = found;
				ShowMessage ("opponent starts double", higherDouble.ToString());
				tableTiles.Add (found);
				valueFirst = valueLast = higherDouble;
				status = GameStatus.MOVING;
			}
			found = null;
		} else {
			myTurn = true;
			ShowMessage ("nobody doubles");
			canMove = true;
			status = GameStatus.PLAYING;
		}
	} 

	void DestroyTiles() {
		foreach (GameObject obj in myTiles) {
			Destroy (obj);
		}
		myTiles.Clear ();
		foreach (GameObject obj in opponentTiles) {
			Destroy (obj);
		}
		opponentTiles.Clear ();
		foreach (GameObject obj in tableTiles) {
			Destroy (obj);
		}
		tableTiles.Clear ();
		foreach (GameObject obj in tiles) {
			Destroy (obj);
		}
		tiles.Clear ();
	}

	/// <summary>
	/// Builds a fresh set each round. Online, the side that gets here first sends START_ROUND_SENT
	/// and waits; a side that already received it shuffles at once.
	/// </summary>
	void StartRound() {
		DestroyTiles ();
		centerTile = null;
		CreateTiles ();
		if (isPlayingWithCPU) {
			status = GameStatus.INITIALIZING;
		} else {
			if (isStartRoundReceived) {
				status = GameStatus.INITIALIZING;
			} else {
				status = GameStatus.START_ROUND_SENT;
				ShowMessage ("waiting opponent continue");
			}
		}
	}

	/// <summary>
	/// A round ends when either hand is empty or neither hand can play. In DRAW mode, a blocked
	/// table with tiles left in the boneyard does not end it. Returns true when it changed the
	/// status.
	/// </summary>
	bool CheckGameOver() {
		int myScoreRound = 0;
		int opponentScoreRound = 0;
		if (myTiles.Count == 0 || opponentTiles.Count == 0 || (!HasTile (opponentTiles) && !HasTile (myTiles)))
		{
			bool isBlocked = myTiles.Count != 0 && opponentTiles.Count != 0;
			if (isBlocked && gameMode == GameGlobal.GameModes.DRAW && tiles.Count > 0) {
				return false;
			}
			foreach (GameObject obj in myTiles) {
				TileBehaviour tile = obj.GetComponent<TileBehaviour> ();
				myScoreRound += tile.SideValue1 + tile.SideValue2;
			}
			foreach (GameObject obj in opponentTiles) {
				TileBehaviour tile = obj.GetComponent<TileBehaviour> ();
				opponentScoreRound += tile.SideValue1 + tile.SideValue2;
				obj.GetComponent<Rigidbody> ().detectCollisions = false;
				obj.GetComponent<Rigidbody> ().isKinematic = true;
				// The opponent's remaining tiles are revealed: lifted, pulled 5.5 toward the
				// player and turned to face them, with collisions off.
				obj.transform.position = new Vector3 (obj.transform.position.x, tableHeight + (tileHeight / 2f) + 0.1f, obj.transform.position.z - 5.5f);
				obj.transform.rotation = Quaternion.Euler (0, 180, 0);
			}
			// The lower pip total wins the round. COUNT mode adds 1 per round won; otherwise the
			// winner gains the loser's total. Example: my hand 5, opponent 12 gives myScore +12,
			// or +1 in COUNT mode. playerStart records who opens the next round.
			if (opponentScoreRound > myScoreRound) {
				if (GameGlobal.ScoreMode == GameGlobal.ScoreModes.COUNT) {
					myScore++;
				} else {
					myScore += opponentScoreRound;
				}
				playerStart = true;
			} else if (opponentScoreRound < myScoreRound) {
				if (GameGlobal.ScoreMode == GameGlobal.ScoreModes.COUNT) {
					opponentScore++;
				} else {
					opponentScore += myScoreRound;
				}
				playerStart = false;
			} else { //is blocked game and same score
				if (myTiles.Count == 0) {
					if (GameGlobal.ScoreMode == GameGlobal.ScoreModes.COUNT) {
						myScore += 10;
					}
					playerStart = true;
				} else if (opponentTiles.Count == 0) {
					if (GameGlobal.ScoreMode == GameGlobal.ScoreModes.COUNT) {
						opponentScore += 10;
					}
					playerStart = false;
				} else {
					isTight = true;
				}
			}
			myScoreText.text = myScore.ToString ();
			opponentScoreText.text = opponentScore.ToString ();
			if (isBlocked) {
				ShowMessage ("game blocked");
			} else {
				ShowMessage (string.Empty);
			}
			// Reaching gameMaxScore ends the match. If both players reach it, the opponent is
			// checked first, so it counts as a loss.
			if (opponentScore >= gameMaxScore || myScore >= gameMaxScore) {
				if (opponentScore >= gameMaxScore) {
					winner = LanguageManager.Instance.GetString ("lose");
				} else {
					winner = LanguageManager.Instance.GetString ("win");
				}

				finalScore = LanguageManager.Instance.GetString ("final score") + myDisplayName.text + ": " + myScore + "  " + opponentDisplayName.text + ":" + opponentScore;
				status = GameStatus.WIN;
			} else {
				status = GameStatus.IDLE;
				nextStatus = GameStatus.START_ROUND;
				nextMyTurn = false;
				canMove = false;
				string playerWin = isTight ? LanguageManager.Instance.GetString("tight") : (playerStart ? LanguageManager.Instance.GetString("you win round") : LanguageManager.Instance.GetString("opponent wins round"));
				isTight = false;
				if (isPlayingWithCPU) {
					playerWin += "\r\n" + LanguageManager.Instance.GetString("want to continue");
					ShowDialogBoxWithString (playerWin, null, OnClickOKYes, OnClickNo);
				} else {
					ShowDialogBoxWithString (playerWin, OnClickOKYes);
				}
			}
			return true;
		}
		return false;
	}

	void OpponentPlaying() {
	
	}

	/// <summary>
	/// Deals to the CPU until it holds tilesPerPerson tiles, then cleans the boneyard. In
	/// DRAWING_MORE_CPU it draws one tile per frame, alternating rack ends, until a tile fits or
	/// the boneyard is empty.
	/// </summary>
	void CPUDrawTile()
	{
		ShowMessage ("cpu drawing");
		if (opponentTiles.Count < tilesPerPerson || status == GameStatus.DRAWING_MORE_CPU)
		{
			int elem = UnityEngine.Random.Range(0, tiles.Count);
			GameObject selection = tiles[elem];
			if (status == GameStatus.DRAWING_MORE_CPU) {
				float xpos = 0;
				if (opponentTiles.Count % 2 == 0) {
					xpos = opponentTiles [0].transform.position.x - (tileWidth + 0.1f);
					opponentTiles.Insert (0, selection);
				} else {
					xpos = opponentTiles [opponentTiles.Count - 1].transform.position.x + (tileWidth + 0.1f);
					opponentTiles.Add (selection);
				}
				selection.GetComponent<Rigidbody> ().isKinematic = false;
				selection.transform.position = new Vector3 (xpos, dropHeight + 0.2f, -zTileHolder + 0.4f);
				selection.transform.rotation = Quaternion.Euler (0, 0, 0);
				tiles.Remove (selection);
				TileBehaviour tile = selection.GetComponent<TileBehaviour> ();
				if (tile.SideValue1 == valueFirst || tile.SideValue2 == valueFirst || tile.SideValue1 == valueLast || tile.SideValue2 == valueLast || tiles.Count == 0) {
					status = GameStatus.WAITING_TURN;
				}
			} else {
				selection.transform.position = new Vector3(xTileHolder + opponentTiles.Count * (selection.GetComponent<BoxCollider>().size.x + 0.1f), dropHeight + 0.2f, -zTileHolder + 0.4f);
				selection.transform.rotation = Quaternion.Euler (0, 0, 0);
				opponentTiles.Add(selection);
				tiles.Remove(selection);
				if (opponentTiles.Count == tilesPerPerson) {
					status = GameStatus.CLEANING_BONEYARD;
				}
			}
		}
	}

	void CPUPlaying() {
		if (cpuLevel == GameGlobal.CPULevels.ADVANCE) {
			CPUExpertMove ();
		} else {
			CPUBeginnerMove ();
		}
	}

	/// <summary>
	/// Opens with the double backed by the most matching tiles, else uses GetTileWithHigherSet;
	/// after that it uses CPUFindBestTile. It passes only when the boneyard is empty; in DRAW mode
	/// it draws instead.
	/// </summary>
	void CPUExpertMove() {
		bool played = false;
		int higherDouble = -1;
		if (centerTile == null) {
			centerTile = GetDoubleWithHigherSet (opponentTiles, ref higherDouble) ?? GetTileWithHigherSet (opponentTiles);
			{
				TileBehaviour tile = centerTile.GetComponent<TileBehaviour> ();
				centerTile.transform.position = new Vector3 (centerTile.transform.position.x, tileHeight + tableHeight, centerTile.transform.position.z);
				centerTile.transform.rotation = Quaternion.Euler (0, 0, 0);
				centerTile.GetComponent<Rigidbody> ().isKinematic = true;
				centerTile.GetComponent<Collider> ().enabled = false;
				tableTiles.Add (centerTile);
				opponentTiles.Remove (centerTile);
				Vector3 tileTargetPositionnew = new Vector3 (0, tileHeight + tableHeight, 0);
				Vector3 tileTargetRotationnew = new Vector3 (-90, 0, 0);
				bool isDouble = tile.SideValue1 == tile.SideValue2;
				tileTargetRotationnew.z = (isDouble ? 0 : 90);
				valueFirst = tile.SideValue1;
				valueLast = tile.SideValue2;
				tileTargetPosition = tileTargetPositionnew;
				tileTargetRotation = tileTargetRotationnew;
				movingTile = centerTile;
				ShowMessage ("cpu playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
				played = true;
			}
		} else {
			GameObject found = CPUFindBestTile (valueFirst, valueLast);
			if (found != null) {
				TileBehaviour tile = found.GetComponent<TileBehaviour> ();
				if (tile.SideValue1 == valueFirst || tile.SideValue2 == valueFirst) {
					found.transform.position = new Vector3 (found.transform.position.x, tileHeight + tableHeight, found.transform.position.z);
					found.transform.rotation = Quaternion.Euler (0, 0, 0);
					found.GetComponent<Rigidbody> ().isKinematic = true;
					found.GetComponent<Collider> ().enabled = false;
					GetTargetTransform (-1, tile.SideValue1, tile.SideValue2, false);
					valueFirst = (tile.SideValue1 == valueFirst ? tile.SideValue2 : tile.SideValue1);
					tableTiles.Insert (0, found);
					opponentTiles.Remove (found);
					movingTile = found;
					ShowMessage ("cpu playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
					played = true;
				} else if (tile.SideValue1 == valueLast || tile.SideValue2 == valueLast) {
					found.transform.position = new Vector3 (found.transform.position.x, tileHeight + tableHeight, found.transform.position.z);
					found.transform.rotation = Quaternion.Euler (0, 0, 0);
					found.GetComponent<Rigidbody> ().isKinematic = true;
					found.GetComponent<Collider> ().enabled = false;
					GetTargetTransform (tableTiles.Count, tile.SideValue1, tile.SideValue2, false);
					valueLast = tile.SideValue1 == valueLast ? tile.SideValue2 : tile.SideValue1;
					tableTiles.Add (found);
					opponentTiles.Remove (found);
					movingTile = found;
					ShowMessage ("cpu playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
					played = true;
				}
			}
		}
		if (!played) {
			if (tiles.Count == 0) {
				if (isSoundOn) {
					soundSource.PlayOneShot (passClip);
				}
				ShowMessage ("opponent passes", Color.yellow, valueFirst.ToString(), valueLast.ToString());
				status = GameStatus.IDLE;
				nextStatus = GameStatus.PLAYING;
				nextMyTurn = myTurn = true;
				ShowDialogBox ("opponent passes dlg", OnClickOKYes);
			} else {
				if (gameMode == GameGlobal.GameModes.DRAW) {
					status = GameStatus.DRAWING_MORE_CPU;
				}
			}
		} else {
			status = GameStatus.MOVING;
		}
	}

	int CountTilesWithValue(List<GameObject> l, int val) {
		int counter = 0;
		foreach (GameObject obj in l) {
			TileBehaviour t = obj.GetComponent<TileBehaviour> ();
			if (t.SideValue1 == val || t.SideValue2 == val) {
				counter++;
			}
		}
		return counter;
	}

	GameObject FindTileInList (List<GameObject> tileList, int val1, int val2) {
		GameObject found = null;
		foreach(GameObject t in tileList) {
			TileBehaviour tile = t.GetComponent<TileBehaviour> ();
			// Matches either side order, so 3-4 and 4-3 are the same tile.
			if ((tile.SideValue1 == val1 && tile.SideValue2 == val2) || ( tile.SideValue1 == val2 && tile.SideValue2 == val1)) {
				found = t;
				break;
			}
		}
		return found;
	}

	/// <summary>
	/// Plays on the end with more matching tiles in the CPU hand, the first end on a tie. Among
	/// those tiles it prefers the one whose other side appears most in the hand, with the higher
	/// pip breaking ties. When both ends tie, the last end wins only if strictly better. Example:
	/// ends 3 and 5, hand 3-1, 3-4, 5-4, 4-4: end 3 has two matches, and 3-4 is chosen because 4
	/// appears on three tiles. Returns null when nothing matches.
	/// </summary>
	GameObject CPUFindBestTile(int val1, int val2) {
		int vf = 0;
		int vl = 0;
		List<TileBehaviour> match_vf = new List<TileBehaviour>();
		List<TileBehaviour> match_vl = new List<TileBehaviour>();
		foreach (GameObject obj in opponentTiles) {
			TileBehaviour t = obj.GetComponent<TileBehaviour> ();
			if (t.SideValue1 == val1 || t.SideValue2 == val1) {
				match_vf.Add (t);
				vf++;
			}
			if (t.SideValue1 == val2 || t.SideValue2 == val2) {
				match_vl.Add (t);
				vl++;
			}
		}
		List<TileBehaviour> match = vf >= vl ? match_vf : match_vl;
		int val = vf >= vl ? val1 : val2;

		int bestMatch = 0;
		int result = -1;
		foreach (TileBehaviour t in match) {
			int forMatch = t.SideValue1 == val ? t.SideValue2 : t.SideValue1;
			int counterMatch = CountTilesWithValue (opponentTiles, forMatch);
			if (counterMatch >= bestMatch) {
				if (counterMatch == bestMatch) {
					result = result > forMatch ? result : forMatch;
				} else {
					bestMatch = counterMatch;
					result = forMatch;
				}
			}
		}
		if (vf == vl) {
			foreach (TileBehaviour t in match_vl) {
				int forMatch = t.SideValue1 == val2 ? t.SideValue2 : t.SideValue1;
				int counterMatch = CountTilesWithValue (opponentTiles, forMatch);
				if (counterMatch > bestMatch) {
					bestMatch = counterMatch;
					result = forMatch;
					val = val2;
				}
			}
		}
		return FindTileInList (opponentTiles, val, result);
	}

	/// <summary>
	/// Opens with the highest double or else the first tile in hand. After that it plays the first
	/// fitting tile in hand order, trying the first end before the last.
	/// </summary>
	void CPUBeginnerMove() {
		bool played = false;
		int higherDouble = -1;
		if (centerTile == null) {
			centerTile = GetHigherDouble (opponentTiles, ref higherDouble) ?? opponentTiles [0];
			{
				TileBehaviour tile = centerTile.GetComponent<TileBehaviour> ();
				centerTile.transform.position = new Vector3 (centerTile.transform.position.x, tileHeight + tableHeight, centerTile.transform.position.z);
				centerTile.transform.rotation = Quaternion.Euler (0, 0, 0);
				centerTile.GetComponent<Rigidbody> ().isKinematic = true;
				centerTile.GetComponent<Collider> ().enabled = false;
				tableTiles.Add (centerTile);
				opponentTiles.Remove (centerTile);
				Vector3 tileTargetPositionnew = new Vector3 (0, tileHeight + tableHeight, 0);
				Vector3 tileTargetRotationnew = new Vector3 (-90, 0, 0);
				bool isDouble = tile.SideValue1 == tile.SideValue2;
				tileTargetRotationnew.z = (isDouble ? 0 : 90);
				valueFirst = tile.SideValue1;
				valueLast = tile.SideValue2;
				tileTargetPosition = tileTargetPositionnew;
				tileTargetRotation = tileTargetRotationnew;
				movingTile = centerTile;
				ShowMessage ("cpu playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
				played = true;
			}
		} else {
			foreach (GameObject obj in opponentTiles) {
				TileBehaviour tile = obj.GetComponent<TileBehaviour> ();
				if (tile.SideValue1 == valueFirst || tile.SideValue2 == valueFirst) {
					obj.transform.position = new Vector3 (obj.transform.position.x, tileHeight + tableHeight, obj.transform.position.z);
					obj.transform.rotation = Quaternion.Euler (0, 0, 0);
					obj.GetComponent<Rigidbody> ().isKinematic = true;
					obj.GetComponent<Collider> ().enabled = false;
					GetTargetTransform (-1, tile.SideValue1, tile.SideValue2, false);
					valueFirst = (tile.SideValue1 == valueFirst ? tile.SideValue2 : tile.SideValue1);
					tableTiles.Insert (0, obj);
					opponentTiles.Remove (obj);
					movingTile = obj;
					ShowMessage ("cpu playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
					played = true;
					// The break is required because the tile was just removed from the list being
					// enumerated.
					break;
				} else if (tile.SideValue1 == valueLast || tile.SideValue2 == valueLast) {
					obj.transform.position = new Vector3 (obj.transform.position.x, tileHeight + tableHeight, obj.transform.position.z);
					obj.transform.rotation = Quaternion.Euler (0, 0, 0);
					obj.GetComponent<Rigidbody> ().isKinematic = true;
					obj.GetComponent<Collider> ().enabled = false;
					GetTargetTransform (tableTiles.Count, tile.SideValue1, tile.SideValue2, false);
					valueLast = tile.SideValue1 == valueLast ? tile.SideValue2 : tile.SideValue1;
					tableTiles.Add (obj);
					opponentTiles.Remove (obj);
					movingTile = obj;
					ShowMessage ("cpu playing", tile.SideValue1 > tile.SideValue2 ? tile.SideValue2 + "-" + tile.SideValue1 : tile.SideValue1 + "-" + tile.SideValue2);
					played = true;
					break;
				}
			}
		}
		if (!played) {
			if (tiles.Count == 0) {
				if (isSoundOn) {
					soundSource.PlayOneShot (passClip);
				}
				ShowMessage ("opponent passes", Color.yellow, valueFirst.ToString(), valueLast.ToString());
				status = GameStatus.IDLE;
				nextStatus = GameStatus.PLAYING;
				nextMyTurn = myTurn = true;
				ShowDialogBox ("opponent passes dlg", OnClickOKYes);
			} else {
				if (gameMode == GameGlobal.GameModes.DRAW) {
					status = GameStatus.DRAWING_MORE_CPU;
				}
			}
		} else {
			status = GameStatus.MOVING;
		}
	}

	/// <summary>
	/// True when any tile matches an open end. With no centerTile yet, every tile counts as
	/// playable.
	/// </summary>
	bool HasTile(List<GameObject> tileList) {
		foreach (GameObject obj in tileList) {
			TileBehaviour tile = obj.GetComponent<TileBehaviour> ();
			if (tile.SideValue1 == valueFirst || tile.SideValue2 == valueFirst || centerTile == null || tile.SideValue1 == valueLast || tile.SideValue2 == valueLast) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Moves the boneyard one unit per frame between its parked row and x -13, one past
	/// -scramblingStartLocationX. Example: 14 tiles of width 1 go from -47.4 to -13 in 35 frames.
	/// Sliding in allows drawing; sliding out returns control to the player.
	/// </summary>
	IEnumerator SlideTiles(bool slideIn) {
		float startpos = -32f - ((tileWidth + 0.1f) * tiles.Count);
		float x = slideIn ? startpos : (-scramblingStartLocationX + 1);
		int order = 0;
		float inc = slideIn ? 1 : -1;
		while ((slideIn && x < (-scramblingStartLocationX + 1)) || (!slideIn && x > startpos)) {
			order = 0;
			foreach (GameObject obj in tiles) {
				obj.transform.position = new Vector3(x + ((obj.GetComponent<BoxCollider> ().size.x + 0.1f) * order), obj.transform.position.y, obj.transform.position.z);
				order++;
			}
			x += inc;
			yield return null;
		}
		if (slideIn) {
			status = GameStatus.DRAWING_MORE;
		} else {
			canMove = true;
			status = GameStatus.PLAYING;
		}
	}

	/// <summary>
	/// Acts only on this player's turn. With no playable tile, it passes when the boneyard is empty
	/// or, in DRAW mode, brings the boneyard in. With a playable tile it sets IDLE and waits for
	/// input.
	/// </summary>
	void Playing() {
		if (myTurn) {
			if (!HasTile (myTiles)) {
				if (tiles.Count == 0) {
					endPlayed = EndPlayed.NONE;
					status = GameStatus.IDLE;
					nextMyTurn = false;
					lastMovedTileName = string.Empty;
					nextStatus = GameStatus.WAITING_TURN;
					ShowMessage ("you passed");
					if (isSoundOn) {
						soundSource.PlayOneShot (passClip);
					}
					ShowDialogBox ("you pass", OnClickOKYes);
				} else {
					if (gameMode == GameGlobal.GameModes.DRAW) {
						status = GameStatus.IDLE;
						canMove = false;
						StartCoroutine (SlideTiles (true));
					}
				}
			} else {
				status = GameStatus.IDLE;
			}
		}
	}

	void ShowMessage(string msg, string par1 = "", string par2 = "") {
		ShowMessage (msg, Color.white, par1, par2);
	}

	/// <summary>
	/// par2 takes priority: with par2 set both placeholders are filled, with only par1 set just
	/// one. Empty strings count as absent.
	/// </summary>
	void ShowMessage(string msg, Color color, string par1 = "", string par2 = "") {
		messageText.color = color;
		if (par2 != string.Empty) {
			messageText.text = string.Format (LanguageManager.Instance.GetString (msg), par1, par2);
		} else if (par1 != string.Empty) {
			messageText.text = string.Format(LanguageManager.Instance.GetString(msg), par1);
		} else {
			messageText.text = LanguageManager.Instance.GetString (msg);
		}
	}

	/// <summary>
	/// Shows msg as given, without localization.
	/// </summary>
	void ShowDialogBoxWithString(string msg, UnityAction okAction, UnityAction yesAction = null, UnityAction noAction = null, UnityAction cancelAction = null) {
		ShowDialogBox (string.Empty, okAction, yesAction, noAction, cancelAction);
		modalText.text = msg;
	}

	void ShowDialogBoxWin(string msg, UnityAction okAction) {
		ShowDialogBox (string.Empty, okAction);
		modalText.text = msg;
		RectTransform rect = okButton.GetComponent<RectTransform> ();
		// OK moves aside to make room for the share button.
		rect.anchoredPosition = new Vector2(110f, 14f);
		shareButton.gameObject.SetActive (true);
		ShowMessage ("game over");
	}

	/// <summary>
	/// okAction shows a lone OK button; otherwise yes and no must both be given, with cancel
	/// optional. Listeners are cleared first because every dialog shares these buttons. An empty
	/// msg skips localization so callers can set the text themselves.
	/// </summary>
	void ShowDialogBox(string msg, UnityAction okAction, UnityAction yesAction = null, UnityAction noAction = null, UnityAction cancelAction = null) {
		isModal = true;
		if (okAction != null) {
			yesButton.gameObject.SetActive (false);
			noButton.gameObject.SetActive (false);
			cancelButton.gameObject.SetActive (false);
			okButton.gameObject.SetActive (true);
			okButton.onClick.RemoveAllListeners ();
			okButton.onClick.AddListener (okAction);
		} else {
			if (yesAction != null && noAction != null) {
				okButton.gameObject.SetActive (false);
				yesButton.gameObject.SetActive (true);
				noButton.gameObject.SetActive (true);
				yesButton.onClick.RemoveAllListeners ();
				yesButton.onClick.AddListener (yesAction);
				noButton.onClick.RemoveAllListeners ();
				noButton.onClick.AddListener (noAction);

				RectTransform rectNo = noButton.GetComponent<RectTransform>();
				RectTransform rectYes = yesButton.GetComponent<RectTransform>();
				if (cancelAction != null) {
					cancelButton.gameObject.SetActive (true);
					cancelButton.onClick.RemoveAllListeners ();
					cancelButton.onClick.AddListener (cancelAction);
					rectNo.anchoredPosition = new Vector2(0f, 14f);
					rectYes.anchoredPosition = new Vector2 (-126f, 14f);
				} else {
					cancelButton.gameObject.SetActive (false);
					rectNo.anchoredPosition = new Vector2 (68f, 14f);
					rectYes.anchoredPosition = new Vector2(-68f, 14f);
				}
			}
		}
		if (msg != string.Empty) {
			modalText.text = LanguageManager.Instance.GetString(msg);
		}	
		modalDialog.SetActive (true);
	}
	void OnClickNo() {
		modalDialog.SetActive (false);
		isModal = false;
		status = GameStatus.CANCEL;
	}

	/// <summary>
	/// Dialogs park the game in IDLE with nextStatus and nextMyTurn; OK applies them.
	/// </summary>
	void OnClickOKYes() {
		modalDialog.SetActive (false);
		isModal = false;
		status = nextStatus;
		myTurn = nextMyTurn;
	}

	/// <summary>
	/// Swaps the two cameras' transforms; the cameras and their enabled flags stay as they are.
	/// </summary>
	public void OnCameraChange() {
		Vector3 auxPos = topCamera.gameObject.transform.position;
		Vector3 auxRot = topCamera.gameObject.transform.rotation.eulerAngles;
		topCamera.gameObject.transform.position = frontCamera.gameObject.transform.position;
		topCamera.gameObject.transform.rotation = Quaternion.Euler(frontCamera.gameObject.transform.rotation.eulerAngles);
		frontCamera.gameObject.transform.position = auxPos;
		frontCamera.gameObject.transform.rotation = Quaternion.Euler (auxRot);
	}

	public void OnNotifications() {
		ChallengeManager.instance.OpenChallenges ();
	}

	/// <summary>
	/// Exit is offered only while idle, waiting or dealing. previousStatus is cleared so
	/// FinishMatch withdraws only when leaving a challenge that was never accepted.
	/// </summary>
	public void OnExit() {
		menuPanel.SetActive (false);
		previousStatus = GameStatus.IDLE;
		if (status == GameStatus.IDLE || status == GameStatus.WAITING_ACCEPT || status == GameStatus.WAITING_START) {
			if (isPlayingWithCPU) {
				ShowDialogBox ("want to save", null, OnSaveYes, OnClickNo, OnCloseCancel);
			} else {
				if (status == GameStatus.WAITING_ACCEPT) {
					ShowDialogBox ("want to exit", null, delegate {
						modalDialog.SetActive (false);
						isModal = false;
						previousStatus = status;
						status = GameStatus.CANCEL;
					}, delegate {
						modalDialog.SetActive(false);
						isModal = false;
					});
				} else {
					ShowDialogBox ("if leave lose", null, delegate {
						modalDialog.SetActive (false);
						isModal = false;
						status = GameStatus.CANCEL;
					}, delegate {
						modalDialog.SetActive (false);
						isModal = false;
					});
				}
			}
		} else {
			if (status == GameStatus.DRAWING) {
				if (isPlayingWithCPU) {
					ShowDialogBox ("want to exit", null, OnClickNo, OnCloseCancel);
				} else {
					if (myTurn) {
						ShowDialogBox ("want to leave", null, delegate {
							modalDialog.SetActive (false);
							isModal = false;
							status = GameStatus.CANCEL;
						}, delegate {
							modalDialog.SetActive (false);
							isModal = false;
						});
					}
				}
			}
		}
	}

	void OnSaveYes () {
		SaveGame ();
		modalDialog.SetActive (false);
		isModal = false;
		status = GameStatus.CANCEL;
	}

	/// <summary>
	/// Builds the turn data from the receiver's point of view. This side's hand goes out as
	/// opponentTiles and its opponent's hand as myTiles. Scores and display names are swapped, and
	/// rack x positions are negated so each player sees their own tiles in front. SetGameData and
	/// SetInitialGameData read it as is, with no further mirroring.
	/// </summary>
	SerializableGameData GetGameData() {
		SerializableGameData sg = new SerializableGameData ();
		try {
			foreach (GameObject tile in myTiles) {
				// Mirrored rack slot: x is flipped and z is set to the far rack on the receiving
				// screen. Example: a tile at x 2.2 here arrives at x -2.2.
				sg.opponentTiles.Add (new SerializableTile {
					name = tile.name,
					position = new Vector3 (tile.transform.position.x * -1, dropHeight + 0.2f, -zTileHolder + 0.4f),
					rotation = new Vector3 (0, 0, 0)
				});
			}
			foreach (GameObject tile in tableTiles) {
				sg.tableTiles.Add (new SerializableTile {
					name = tile.name,
					position = tile.transform.position,
					rotation = tile.transform.rotation.eulerAngles
				});
			}
			foreach(GameObject tile in tiles) {
				sg.boneyardTiles.Add(new SerializableTile {
					name = tile.name,
					position = tile.transform.position,
					rotation = tile.transform.rotation.eulerAngles
				});
			}
			foreach (GameObject tile in opponentTiles) {
				// Rotation (0,180,0) is the rotation DrawingTiles gives to tiles in one's own
				// hand.
				sg.myTiles.Add (new SerializableTile {
					name = tile.name,
					position = new Vector3 (tile.transform.position.x * -1, dropHeight + 0.2f, zTileHolder + 0.4f),
					rotation = new Vector3 (0, 180, 0)
				});
			}
			sg.gameMaxScore = gameMaxScore;
			sg.maxValue = maxValue;
			sg.opponentDisplayName = myDisplayName.text;
			sg.myDisplayName = opponentDisplayName.text;
			sg.opponentScore = myScore;
			sg.myScore = opponentScore;
			sg.isFirstRound = isFirstRound;
			sg.cpuLevel = cpuLevel;
			sg.valueFirst = valueFirst;
			sg.valueLast = valueLast;
			sg.lastMovedTileName = lastMovedTileName;
			if (centerTile != null) {
				sg.centerTile = centerTile.name;
			}
			sg.isPlayingWithTeams = GameGlobal.IsPlayingWithTeams;
			sg.numberOfPlayers = GameGlobal.NumberOfPlayers;
			sg.status = this.status;
			sg.endPlayed = endPlayed;
		} catch (Exception e) {
			Debug.Log (e.ToString ());
		}
		return sg;
	}

	/// <summary>
	/// The local save keeps this side's own perspective, unlike GetGameData. LoadGame reads the
	/// fields back without swapping.
	/// </summary>
	void SaveGame() {
		SerializableGameData sg = new SerializableGameData ();
		foreach (GameObject tile in myTiles) {
			sg.myTiles.Add (new SerializableTile {
				name = tile.name,
				position = tile.transform.position,
				rotation = tile.transform.rotation.eulerAngles
			});
		}
		foreach (GameObject tile in opponentTiles) {
			sg.opponentTiles.Add (new SerializableTile {
				name = tile.name,
				position = tile.transform.position,
				rotation = tile.transform.rotation.eulerAngles
			});
		}
		foreach (GameObject tile in tableTiles) {
			sg.tableTiles.Add (new SerializableTile {
				name = tile.name,
				position = tile.transform.position,
				rotation = tile.transform.rotation.eulerAngles
			});
		}
		foreach (GameObject tile in tiles) {
			sg.boneyardTiles.Add (new SerializableTile {
				name = tile.name,
				position = tile.transform.position,
				rotation = tile.transform.rotation.eulerAngles
			});
		}
		sg.gameMaxScore = gameMaxScore;
		sg.maxValue = maxValue;
		sg.myDisplayName = myDisplayName.text;
		sg.opponentDisplayName = opponentDisplayName.text;
		sg.myScore = myScore;
		sg.opponentScore = opponentScore;
		sg.isFirstRound = isFirstRound;
		sg.cpuLevel = cpuLevel;
		sg.valueFirst = valueFirst;
		sg.valueLast = valueLast;
		if (centerTile != null) {
			sg.centerTile = centerTile.name;
		}
		string outJson = JsonUtility.ToJson (sg);
		PlayerPrefs.SetString ("SavedGame", outJson);
	}

	/// <summary>
	/// IsLoadGame is cleared first so the saved game is restored only once. maxValue is read before
	/// CreateTiles, which builds the set from it. Play always resumes on this player's turn.
	/// </summary>
	void LoadGame() {
		string savedGame = PlayerPrefs.GetString ("SavedGame", string.Empty);
		GameGlobal.IsLoadGame = false;
		if (savedGame != string.Empty) {
			SerializableGameData sg = JsonUtility.FromJson<SerializableGameData> (savedGame);
			maxValue = sg.maxValue;
			gameMaxScore = sg.gameMaxScore;
			myDisplayName.text = sg.myDisplayName;
			opponentDisplayName.text = sg.opponentDisplayName;
			myScore = sg.myScore;
			opponentScore = sg.opponentScore;
			myScoreText.text = myScore.ToString ();
			opponentScoreText.text = opponentScore.ToString ();
			isFirstRound = sg.isFirstRound;
			cpuLevel = sg.cpuLevel;
			valueFirst = sg.valueFirst;
			valueLast = sg.valueLast;
			CreateTiles ();
			foreach (SerializableTile tile in sg.myTiles) {
				GameObject found = GameObject.Find (tile.name);
				if (found != null) {
					found.transform.position = tile.position;
					found.transform.rotation = Quaternion.Euler (tile.rotation);
					myTiles.Add (found);
					tiles.Remove (found);
				}
			}
			foreach (SerializableTile tile in sg.opponentTiles) {
				GameObject found = GameObject.Find (tile.name);
				if (found != null) {
					found.transform.position = tile.position;
					found.transform.rotation = Quaternion.Euler (tile.rotation);
					opponentTiles.Add (found);
					tiles.Remove (found);
				}
			}
			foreach (SerializableTile tile in sg.tableTiles) {
				GameObject found = GameObject.Find (tile.name);
				if (found != null) {
					found.transform.position = tile.position;
					found.transform.rotation = Quaternion.Euler (tile.rotation);
					tableTiles.Add (found);
					tiles.Remove (found);
				}
			}
			// No saved boneyard means dealing was over, so the first round counts as finished.
			if (sg.boneyardTiles.Count == 0) {
				foreach (GameObject tile in tiles) {
					Destroy (tile);
				}
				isFirstRound = false;
				tiles.Clear ();
			} else {
				foreach (SerializableTile tile in sg.boneyardTiles) {
					GameObject found = GameObject.Find (tile.name);
					if (found != null) {
						found.transform.position = tile.position;
						found.transform.rotation = Quaternion.Euler (tile.rotation);
					}
				}
			}
			centerTile = GameObject.Find (sg.centerTile);
			myTurn = true;
			status = GameStatus.PLAYING;
			canMove = true;
		} else {
			ShowDialogBox ("no saved", OnClickNo);
		}
	}

	void OnCloseCancel() {
		modalDialog.SetActive (false);
		isModal = false;
	}

	public void OnMenuPanel() {
		menuPanel.SetActive (true);
	}

	public void OnCloseMenu() {
		SlideBehaviour slide = menuPanel.GetComponentInChildren<SlideBehaviour> ();
		slide.SlideOut ();
	}

	public void OnSoundClick() {
		isSoundOn = soundToggle.isOn;
		// Stored as "on" or "off", which is what InitGame compares against.
		PlayerPrefs.SetString ("sound", isSoundOn ? "on" : "off");
		PlayerPrefs.Save ();
	}
}
