using System;
using System.IO;
using System.Collections;
using System.Text;

namespace Veltario.Ftp
{
	/// <summary>
	/// This is an enumerator implementation to work with local directories.
	/// </summary>
    public class DiskIterator : IEnumerator 
	{
		internal static bool   DEBUG             = false;
		public static int    MAX_RECURSE       = 100;
		public static int    MAX_FILES_IN_DIR  = 1000;

		/**
		 * Method MoveNext
		 */
		public virtual bool MoveNext()
		{
			// Both calls share one look-ahead, so this advances exactly one entry.
			bool more = HasMoreElements();
			if (more)current = NextElement();
			
			return more;
		}
		/**
		 * Method Reset
		 */
		public virtual void Reset()
		{
			current = null;
		}
		/**
		 * Property Current
		 */
		public virtual Object Current
		{	
			get { return current; }
		}
		internal String             dir = null;
		internal String             currDir = null;
		internal int                 hier = 0;
		/// <summary>
		/// One saved position per depth level, sized from MAX_RECURSE when the instance is created.
		/// </summary>
		internal int[]               pos = new int[MAX_RECURSE];
		internal bool                hasMore = false;
		internal FileInfo            nextFile = null;
		private Object               current =null;
		internal bool                consumed = true;
		internal bool                recurse;
		internal bool                dirs;
		internal bool                matchDirs;
		internal String              filter;
		internal String[]            list = null;
		
		
		public DiskIterator(String rootDir, String filter, bool recurse,
			bool dirs, bool matchDirs)
		{
			FileInfo dirFile = new FileInfo(rootDir);
			try {
				dir = dirFile.FullName;
			} catch(Exception) {
				Console.Error.WriteLine( "GetCanonicalPath caused " +
					"problem in DiskIterator, using GetAbsolutePath."
				);
				dir = dirFile.FullName;
			}
			currDir=dir;
			for(int i=0; i<MAX_RECURSE; i++) pos[i]=0;
			this.filter = ((new StringBuilder(filter)).ToString());
			this.recurse = recurse;
			this.dirs = dirs;
			this.matchDirs = matchDirs;
		
			FileInfo dF = new FileInfo(dir);
			list = Directory.GetFileSystemEntries(dF.FullName);
			if(DEBUG) {
				try {
					Console.Out.Write("DiskIterator : "+
						dF.FullName);
				} catch( Exception){
					Console.Error.WriteLine( "GetCanonicalPath caused " +
						"problem in DiskIterator, using GetAbsolutePath"
					);
					Console.Out.WriteLine("Created : "+
					dF.FullName);
				}
				Console.Out.Write(recurse ? " recurse " : "");
				Console.Out.Write(dirs ? " dirs " : "");
				Console.Out.Write(matchDirs ? " matchdirs " : "");
				Console.Out.Write(", ");
				Console.Out.Write(list.Length);
				Console.Out.WriteLine(" files found");
				Console.Out.WriteLine("Search pattern: "+ filter);
			}
		} //end construtor

		/**
		 * Get next file in our hierarchy that matches; returns null
		 * if no more.  Stores result in nextFile.
		 */
		public virtual Object NextElement()
		{
			// HasMoreElements may already have fetched the next entry. The consumed flag keeps it
			// from being skipped by a second DoNext.
			if (consumed) DoNext();
			consumed = true;
			return nextFile;
		}

		/**
		 * Will use the consumed flag to see if nextfile
		 * has been processed
		 */
		public virtual bool HasMoreElements()
		{
			if (consumed) DoNext();
			return hasMore;
		} //end hasMoreELements

    /**
     * Real work of obtaining the next file.
     */
    private void DoNext() {
      if(DEBUG) Console.Out.WriteLine("Entered DoNext : " +
			  currDir);
      // pos[hier] is the index of the next entry to look at in list at depth hier. hier becomes -1
      // once the root folder is exhausted.
      while(hier!=-1 && consumed) {
        if(DEBUG){
          Console.Out.WriteLine("Looping : "+currDir);
          Console.Out.WriteLine("Hier : " + Convert.ToString(hier));
          Console.Out.WriteLine("Search pattern: "+ filter);
          Console.Out.WriteLine("Pos  : "+Convert.ToString(pos[hier]));
        }
        // This level is finished. The parent's listing is fetched again. Its pos entry was already
        // advanced before descending, so the walk resumes after the folder just left.
        if(pos[hier]==list.Length) {
          // no more for this hier, go back to the parent dir
          hier--;
          if(hier < 0) break;
          // Drop a trailing separator, then the last path component, to get the parent. For
          // example, "C:\a\b\" becomes "C:\a\b" and then "C:\a"; "/a" becomes "/".
          if(currDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            currDir = currDir.Substring(0, currDir.Length -
              Path.DirectorySeparatorChar.ToString().Length);
          currDir = Path.GetDirectoryName(currDir);
          FileInfo fp = new FileInfo(currDir);
          list = Directory.GetFileSystemEntries(fp.FullName);
          continue;
        }
        String f = list[pos[hier]];
        FileInfo newf = new FileInfo(f);
        if(DEBUG){
          Console.Out.WriteLine("Processing  : "+
            currDir+Path.DirectorySeparatorChar+ list[pos[hier]]);
        }
        if(Directory.Exists(newf.FullName)) {
          if(!recurse && dirs) {
            // return dir without recursing
            pos[hier]=pos[hier]+1;
            nextFile = newf;
            consumed = false;
            hasMore = true;
            return;
          } else if(recurse && !dirs) {
            // must recurse
            try{
              currDir = newf.FullName;
            } catch ( Exception) {
              Console.Error.WriteLine( "GetCanonicalPath caused " +
                "problem in DiskIterator, using GetAbsolutePath"
              );
              currDir = newf.FullName;
            }
            // Advance the parent position before descending so the folder is not entered again on
            // return.
            pos[hier]=pos[hier]+1;
            hier++;
            pos[hier] = 0;
            FileInfo cFile = new FileInfo(currDir);
            list = Directory.GetFileSystemEntries(cFile.FullName);
          } else if(recurse && dirs) {
            // return the dir and go down into it
            try{
              currDir = newf.FullName;
            } catch ( Exception) {
              currDir = newf.FullName;
            }
            pos[hier]=pos[hier]+1;
            nextFile = newf;
            consumed = false;
            hasMore = true;
            // The folder is returned and the descent is prepared in the same step, so the next
            // call continues with its children.
            hier++;
            pos[hier] = 0;
            FileInfo cFile = new FileInfo(currDir);
            list = Directory.GetFileSystemEntries(cFile.FullName);
            return;
          } else {
            // dirs are neither returned nor recursed
            pos[hier]=pos[hier]+1;
          }
        } else {
          // Only non-folders are tested against the filter. Folders are returned or skipped by the
          // recurse/dirs flags alone.
          bool matched = false;
          // match and return? 
          if(matchDirs) {
            // With matchDirs, the pattern must match the whole path, not just the file name.
            matched = Match(filter, newf.FullName);
          } else {
            matched = Match(filter, newf.Name);
          }
          pos[hier]=pos[hier]+1;
          if(matched) {
            nextFile = newf;
            consumed = false;
            hasMore = true;
            return;
          }
        }
      } //end while

      // Reaching here with hier not -1 means the loop stopped with an unconsumed result still
      // pending.
      if(hier != -1) return;

      // no more files, clean up
      nextFile = null;
      hasMore = false;
      // Leaving consumed false keeps later calls from running DoNext again after the end.
      consumed = false;
	} //end doNext

	/**
	 * Matches line against a pattern of alternatives separated by |,
	 * where ? matches one character and * any number of characters.
	 */
	public static bool Match(String pattern, String line)
	{
		// Each pass of the outer loop tries one "|" alternative. i is not reset, so it carries on
		// from where the previous alternative ended.
		for(int i=0; ; i++)
		{
			int j=0;
			for(;;)
			{
				bool lineDone = j>=line.Length;
				// A "|" ends the current alternative just like the end of the pattern does.
				bool patternDone = i>=pattern.Length || pattern[i]=='|';
				if(lineDone && patternDone) return true;
				if(lineDone || patternDone) break;
				if(pattern[i]=='?') { i++; j++; continue; }
				if(pattern[i]=='*')
				{
					i++;
					// "*" tries every remaining suffix of line, longest match for the star first,
					// against the rest of this alternative only: a later one must match the whole line.
					for(int e=line.Length;e>=j;e--)
					{
						if(Match(pattern.Substring(i).Split('|')[0], line.Substring(e)))
							return true;
					}
					break;
				}
				if(pattern[i]!=line[j]) break;
				i++; j++;
        } // end for j	
        // After a mismatch, skip to the next "|". The loop's i++ then steps past it. For example,
        // "*.txt|*.log" against "a.log" fails the first alternative, then matches starting at
        // index 6.
        i = pattern.IndexOf('|', i);
        if(i == -1) {
          // not found, end.
          return false;
        }
      } // end for i
		}
	} //end class
} //end namespace
