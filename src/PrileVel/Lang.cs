using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

// Lang: Provides language selectable text via simple Unicode encoding files.

namespace PrileVel {


  // The Lang class stores a dictionary of language packs with string identifiers.
  // The indexer can be used to retrieve a string in the current language.
  // Changing the language triggers PropertyChanged events on the indexer for XAML bindings.
  public abstract class Lang : INotifyPropertyChanged {
  
    protected Dictionary<string, Dictionary<string, string>> LangTable;
    private Dictionary<string, string> Words;
    private string Current_;

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Throws if Current has never been set or if the key is absent from the current pack.
    /// </summary>
    public string this[string key] => Words[key];
    public IEnumerable<string> Languages => LangTable.Keys;
    
    public string Current {
      get => Current_;
      set {
        Current_ = value;
        Words = LangTable[Current_];
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
      }
    }


    // Export the current phrases to a .lng file.
    public void Export(string filename)
    {
      
      StreamWriter sw = new StreamWriter(filename, false, Encoding.UTF8);
      
      foreach (KeyValuePair<string, string> kv in Words)
        sw.WriteLine("*{0} {1}", N[kv.Key], kv.Value);
      
      sw.Close();
    }



    // Import phrases from a .lng file, adding words if necessary.
    public void Import(string filename)
    {
      StreamReader sr = new StreamReader(filename, Encoding.UTF8);

      // To import, build temporary dictionaries and modify them.
      // Once loading is safely done, replace the current dictionaries.

      Dictionary<string, string> W = new Dictionary<string, string>();

      // Reverse the name to ID conversion.
      Dictionary<string, string> Nr = new Dictionary<string, string>();
      // Duplicate names in N make Add throw before anything is replaced.
      foreach (KeyValuePair<string, string> kv in N)
        Nr.Add(kv.Value, kv.Key);

      // Copy current dictionaries.
      foreach (KeyValuePair<string, string> kv in Words)
        W.Add(kv.Key, kv.Value);

      string current = null;
     
      while (!sr.EndOfStream)
      {
        // TrimEnd lets "*" and "-" match despite trailing spaces or a carriage return, and it
        // drops trailing blanks from phrase text.
        string line = sr.ReadLine().TrimEnd();
        
        Match m = IR.Match(line); // Test for "*id text"
        if (m.Success)
        {
          if (Nr.ContainsKey(m.Groups["id"].Value))
          {
            current = m.Groups["id"].Value; // Controls subsequent lines.
            W[Nr[current]] = m.Groups["val"].Value; // Set new phrase value.
          }
          else current = null;
        }
        else if (line == "*")
        {
          current = null; // * empty line terminates section.
        }
        else if (line == "-")
          break; // - empty line terminates file.
        else if (current != null)
          W[Nr[current]] += "\n" + line; // Allow lines to continue phrase.
      }

      // Only the current language's pack is replaced. Reassigning Current refreshes Words and
      // raises the indexer change.
      LangTable[Current_] = W;
      Current = Current_;
      sr.Close();
    }
	
	
    /// <summary>
    /// An id is one or more word characters followed by whitespace. A bare "*", or "*id" with no
    /// text after it, does not match here and is handled by the branches below.
    /// </summary>
    private static Regex IR = new Regex(@"^\*(?<id>\w+)\s+(?<val>.*)$", RegexOptions.Compiled);

    protected Dictionary<string, string> N;
  }
}
