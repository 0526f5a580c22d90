/*
 * On start, runs a coroutine that posts fixed form fields to a patch server endpoint and logs the
 * response body, without checking the request for errors.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

public class TestDL : MonoBehaviour
{
    void Start()
    {
        StartCoroutine(DL());
    }

    IEnumerator DL()
    {
        var req = UnityWebRequest.Post("http://patch.updates.example/fg_getmanifest.php", "name=ElviLorUpdater&mode=live&idhash=YOUR_ID_HASH&user=sampleuser&cookie=YOUR_COOKIE&debug=1");
        yield return req.SendWebRequest();
        Debug.Log("DATA: " + req.downloadHandler.text);

    }
}
