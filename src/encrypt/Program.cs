/*
 * Asks on the console whether to encrypt or decrypt, then passes one line of text to the
 * TripleDESStringEncryptor and prints both the input and the result.
 */
using System;
using System.Text;

namespace encrypt {
    class Program {
        static void Main(string[] args) {
            webServices.TripleDESStringEncryptor enc = new webServices.TripleDESStringEncryptor();

            Console.Write("(E)ncrypt or (D)ecrypt?: ");
            string eOrD = Console.ReadLine().ToLower();
            // The answer was lowercased, so "E" or "encrypt" both choose encryption; any other
            // answer, including an empty one, goes to decryption.
            if (eOrD.StartsWith("e")) {
                Console.Write("Enter String to Encrypt: ");
                string stringToBeEncrypted = Console.ReadLine();
                Console.WriteLine("Encoding -> " + stringToBeEncrypted);

                string encodedString = enc.EncryptString(stringToBeEncrypted);
                Console.WriteLine("Encoded String -> " + encodedString);
            } else {
                Console.Write("Enter String to Decrypt: ");
                string stringToBeDecrypted = Console.ReadLine();
                Console.WriteLine("Decoding -> " + stringToBeDecrypted);

                string decodedString = enc.DecryptString(stringToBeDecrypted);
                Console.WriteLine("Decoded String -> " + decodedString);
            }
            // Waits for a keypress, without echoing it, before the program ends.
            Console.ReadKey(true);
        }
    }
}
