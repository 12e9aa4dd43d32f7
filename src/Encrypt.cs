/*
 * Runs as a one-shot command-line tool: with -E or -D followed by a file path, it encrypts or
 * decrypts that file in place through Encryption, then quits. Any other flag leaves encrypt at -1,
 * so nothing is converted before the quit.
 */
using UnityEngine;
using System;

public class Encrypt : MonoBehaviour
{
	private string m_FilePath;
	private int encrypt = -1;

	void Start ()
	{
		string[] strArgs = System.Environment.GetCommandLineArgs ();

		if (strArgs.Length >= 3) {
			if (strArgs [1] == "-E") {
				encrypt = 0;
			} else if (strArgs [1] == "-D") {
				encrypt = 1;
			}
			m_FilePath = strArgs [2];
		}

		System.Console.WriteLine ("Run" + strArgs [0] + strArgs [1]);

		if (encrypt == 0) {
			if (Encryption.CreateEncryptedFile (m_FilePath, m_FilePath)) {
				Debug.Log ("Encrypted file created successfully");
			} else {
				Debug.LogError ("Encrypted file creation failed");
			}
		} else if (encrypt == 1) {
			if (Encryption.CreateUnencryptedFile (m_FilePath, m_FilePath)) {
				Debug.Log ("Decrypted file created successfully");
			} else {
				Debug.LogError ("Decrypted file creation failed");
			}
		}

		Application.Quit ();
	}
	
	void Update ()
	{	
	
	}
}
