/*
 * Replaces the nearest Text component's label in Awake with a translation, keyed either by the
 * parent object's name or by the text itself.
 */
using UnityEngine;
using UnityEngine.UI;

public class LangBehaviour : MonoBehaviour {
	
	public bool UseName;
	
	void Awake()
	{		
		Text txt = gameObject.GetComponentInParent<Text>();
		
		if(UseName)
		{
			string key = transform.parent.name;
			string translated = LanguageManager.Instance.GetButtonString(key);
			// An empty translation leaves the existing text unchanged.
			if(translated != string.Empty && txt != null) {
				txt.text = translated;	
			}
		}
		else if(txt != null) {
			string translated = LanguageManager.Instance.GetButtonString(txt.text);
			if(translated != string.Empty) {
				txt.text = translated;	
			}
		}
	}
}
