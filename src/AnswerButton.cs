/*
 * Represents one answer choice. SetAnswer stores its text, correctness flag and display index. A
 * click colours the button green or red, disables it and reports the result through
 * OnAnswerSelectedEvent. SetClicked gives the same look without raising the event, so a caller can
 * reveal an answer itself. Start attaches the click listener and OnDestroy detaches it.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class AnswerButton : MonoBehaviour {

    public Text answerText;

    public delegate void OnAnswerSelected(bool correct, AnswerButton button);
    /// <summary>
    /// This stays null until a listener subscribes, which is why OnButtonClicked checks for null
    /// before invoking it.
    /// </summary>
    public OnAnswerSelected OnAnswerSelectedEvent;
    
    public bool _correct;
    public bool clicked = false;

    public int displayIndex;

    public void SetClicked() {
        clicked = true;
        var image = GetComponent<Image>();
        if(image != null) {
            if(_correct) 
                image.color = new Color(0.3f, 0.9f, 0.3f);
            else 
                image.color = new Color(0.9f, 0.3f, 0.3f);
        }

        // Disabling interaction stops any later click from raising the event again or recolouring
        // the button.
        gameObject.GetComponent<Button>().interactable = false;
    }

    void OnButtonClicked() {
        clicked = true;

        var image = GetComponent<Image>();
        if(image != null) {
            if(_correct) {
                image.color = new Color(0.3f, 0.9f, 0.3f);
            }
            else {
                image.color = new Color(0.9f, 0.3f, 0.3f);
            }
        }

        gameObject.GetComponent<Button>().interactable = false;

        if(OnAnswerSelectedEvent != null) {
            OnAnswerSelectedEvent(_correct, this);
        }
    }

    public void SetAnswer(string text, bool correct, int displayIndex) {
        answerText.text = text;
        _correct = correct;

        this.displayIndex = displayIndex;
    }

	// Use this for initialization
	void Start () {
        var button = GetComponent<Button>();
        if(button != null) {
            button.onClick.AddListener(OnButtonClicked);
        }
	}

    void OnDestroy() {
        var button = GetComponent<Button>();
        if(button != null) {
            button.onClick.RemoveListener(OnButtonClicked);
        }
    }
	
	// Update is called once per frame
	void Update () {
	}
}
