/*
 * Gives the interpreter's native side a set of managed helpers. These include C-style string and
 * memory routines over 16-bit and 32-bit characters, printf-format rewriting and big-integer bit
 * helpers. Other helpers reach .NET objects held as saved handles to sort, enumerate, load
 * controls and move DataTable contents. A ThreadMap links an APL thread to a .NET thread, which
 * waits for posted requests, invokes the chosen method and signals completion. Objects cross the
 * boundary only as handles from SaveObject, read back with GetSavedObject, and most failures
 * return as ReturnException's code. Calls into the interpreter pass through the interface's
 * critical section, and a separate group registers .apl and .dws compilers in machine.config
 * files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions; 
using System.Windows.Forms;
using System.Xml;

    internal unsafe partial class Module1
    {
         //--------------------------------------------------------------- 
         //  amemchr   ()                                                |
         //  void *amemchr( void *buf, int ch, unsigned int count )       |
         //                                                               |
         //     Searches for ch in the first count 32-bit elements of     |
         //      buf and returns a pointer to the first match, or null    |
         //      if there is none.                                        |
         //---------------------------------------------------------------|

         internal static void* amemchr( uint* buf, uint ch, uint count )
         {
             // count is tested before it is decremented, so a count of 0 reads nothing and returns
             // null.
             for ( uint* pb = buf ; count-- != 0 ; pb++ )
                  if ( *pb == ch )
                       return pb;
             return null;
         }

         /// <summary>
         /// Same search as amemchr but over 16-bit elements; count is a number of elements, not
         /// bytes.
         /// </summary>
         internal static void* smemchr(ushort *buf, ushort ch, uint count)
         {
             for ( ushort* pb = buf ; count-- != 0; pb++ ) 
                 if ( *pb == ch ) return pb;
             return null;
         }

         internal static char *gstrrchr(char *s1, char ch) { return wcsrchr(s1, ch); } 
         internal static uint gstrspn(char *s1, char *s2) { return wcsspn(s1, s2); }
         internal static uint gstrcspn(char *s1, char *s2) { return wcscspn(s1, s2); }
         internal static char *gstrpbrk(char *s1, char *s2) { return wcspbrk(s1, s2); }
         internal static char *gstrstr(char *s1, char *s2) { return wcsstr(s1, s2); }
         /// <summary>
         /// ptr is only written, never read, so a tokenisation is carried on by wcstok's own state
         /// between calls. The token is returned and also stored through ptr.
         /// </summary>
         internal static char *gstrtok(char *s1, char *s2, char **ptr) 
         { 
             char* token = wcstok(s1, s2); 
             *ptr = token; 
             return token; 
         }

         internal static char *gstrncat(char *s1, char *s2, uint count)
         {
             return wcsncat(s1, s2, count);
         }

         /// <summary>
         /// Copies the zero-terminated 32-bit string src, terminator included, and returns the
         /// number of elements written, terminator counted. For example, src {5,6,0} writes 3
         /// elements and returns 3.
         /// </summary>
         internal static uint astrcpy(uint* dst, uint* src)
         {
             uint* ptr;
             for (ptr = dst; *src != 0; ptr++, src++)
                 *ptr = *src;
             *ptr = 0;
             return (uint)(ptr - dst + 1);
         }

         /// <summary>
         /// Appends src at the first zero of dst. The result is measured from dst, so it is the
         /// whole joined length plus the terminator: dst {1,0} with src {2,3,0} gives {1,2,3,0} and
         /// returns 4.
         /// </summary>
         internal static uint astrcat(uint* dst, uint* src)
         {
             uint* ptr;
             uint* dst_start;
             for (dst_start = dst; *dst_start != 0; dst_start++) ;
             for (ptr = dst_start; *src != 0; ptr++, src++)
                 *ptr = *src;
             *ptr = 0;
             return (uint)(ptr - dst + 1);
         }

         /// <summary>
         /// Walks to the terminator of s1, then copies s2 over it character by character. The
         /// terminator is copied too, because each character is stored before the loop tests it.
         /// </summary>
         internal static char* gstrcat( char* s1, char* s2 )
         {
             char* p;
             char* q;
             char c;

             for ( p = s1 ; *p != '\0' ; p++ );
             q = s2;
             c = *q;
             *p = c;
             while ( c != '\0' )  {
                 q++;
                 p++;
                 *p = c = *q;
             }
             return( s1 );
         }

         /// <summary>
         /// The do-while stores each character before testing it, so the terminator of s2 is always
         /// copied; s1 must have room for all of s2.
         /// </summary>
         internal static char* gstrcpy( char* s1, char* s2 )
         {
             char wc ;
             char *p1 = s1 ;
             char *p2 = s2 ;

             do 
              wc = *p2++; 
             while ( (*p1++ = wc) != '\0' );
             return s1;
         }

         internal static char* gstrncpy( char* s1, char* s2, uint count )
         { 
             return wcsncpy( s1, s2, count );
         }

         /// <summary>
         /// wcsncpy leaves dst unterminated when src is len characters or longer, so the last slot
         /// is forced to zero. The result always ends within len characters and is truncated if
         /// needed.
         /// </summary>
         internal static char* gstrncpy0( char *dst, char *src, uint len )
         { 
             wcsncpy( dst, src, len );
             dst[len-1] = '\0';
             return dst;
         }

         /// <summary>
         /// Counts every '%', so "%%" counts as 2. ConvertedFormatSize uses the same count to size
         /// its buffer.
         /// </summary>
         internal static uint CountPercents(char*fmt)
         {
             uint nfmts=0;
             char gc;

             for ( ; (gc = *fmt) != '\0' ; fmt++ )
                 if ( gc == '%' )
                     nfmts++;
             return( nfmts );
         }

         /// <summary>
         /// Sorts a printf conversion character into a kind. TYPE characters end a conversion, SIZE
         /// characters are length modifiers, and anything else (flags, digits, '.') is INVALID.
         /// ConvertFormatToI64 uses the same two sets in its switch.
         /// </summary>
         internal static QUALIFIER FormatQualifier(char gc)
         {
             switch ( gc ) 
             {
                 case  '%': return( QUALIFIER.TYPE ); 
                 case  'A': return( QUALIFIER.TYPE );
                 case  'E': return( QUALIFIER.TYPE );
                 case  'F': return( QUALIFIER.TYPE );
                 case  'G': return( QUALIFIER.TYPE );
                 case  'L': return( QUALIFIER.SIZE );
                 case  'X': return( QUALIFIER.TYPE );
                 case  'a': return( QUALIFIER.TYPE ); 
                 case  'c': return( QUALIFIER.TYPE );
                 case  'd': return( QUALIFIER.TYPE );
                 case  'e': return( QUALIFIER.TYPE );
                 case  'f': return( QUALIFIER.TYPE );
                 case  'g': return( QUALIFIER.TYPE );
                 case  'h': return( QUALIFIER.SIZE );
                 case  'i': return( QUALIFIER.TYPE );
                 case  'j': return( QUALIFIER.SIZE );
                 case  'l': return( QUALIFIER.SIZE ); 
                 case  'n': return( QUALIFIER.TYPE );
                 case  'o': return( QUALIFIER.TYPE );
                 case  'p': return( QUALIFIER.TYPE );
                 case  's': return( QUALIFIER.TYPE );
                 case  't': return( QUALIFIER.SIZE );
                 case  'u': return( QUALIFIER.TYPE );
                 case  'x': return( QUALIFIER.TYPE );
                 case  'z': return( QUALIFIER.SIZE );
             }
             return( QUALIFIER.INVALID );
         }

         internal static void ConvertFormatToI64(char* @out, char* from)
         {
             char *fp;
             char *rp;
             char gc;
             char wc,yc;

             fp = from;
             wc = *fp;
             *@out = wc;
             while (wc != '\0')
             {
                 // After a '%', characters are copied one by one until a type or size character or
                 // the terminator. Width and precision such as "%5.2f" pass through unchanged.
                 if ('%' == *fp)
                 {
                     bool done = false, size = false;
                     rp = fp;
                     while (!done)
                     {
                         rp++;
                         @out++;
                         gc = *rp;
                         *@out = gc;
                         if (gc == '\0')
                             break;
                         switch (gc)
                         {
                             case '%': case 'A': case 'E': case 'F': case 'G': case 'X':
                             case 'a': case 'c': case 'd': case 'e': case 'f': case 'g':
                             case 'i': case 'n': case 'o': case 'p': case 's': case 'u': case 'x':
                                 done = true;
                                 break;
                             case 'L': case 'h': case 'j': case 'l': case 't': case 'z':
                                 // The scan stops at the first size character. A following type
                                 // character such as the 'd' in "%ld" is copied by the outer loop.
                                 size = done = true;
                                 break;
                         }
                     }
                     // Only a single 'j' is rewritten, one not followed by another 'j'. The 'j'
                     // already written at @out is overwritten by 'I', then '6' and '4' follow,
                     // which adds two characters.
                     if ( size && (yc = *rp) != *(rp + 1) && yc == 'j' )  
                     {
                         *@out = 'I';
                         @out++;
                         *@out = '6';
                         @out++;
                         *@out = '4';
                     }
                     fp = rp;
                     // A '%' at the very end copies the terminator inside the scan, so the outer
                     // loop must stop here rather than read past it.
                     if (*fp == '\0')
                         break;
                 }
                 fp++;
                 @out++;
                 wc = *fp;
                 *@out = wc;
             }
         }

         /// <summary>
         /// Returns the character count including the terminator, plus 3 per '%', plus 1. For
         /// "a%jd" that is 5 + 3 + 1 = 9, and the rewrite needs 6.
         /// </summary>
         internal static uint ConvertedFormatSize(char *fmt)
         {
             char *ep;
             char gc;
             uint len;
             uint size;
             for ( ep = fmt ; *ep != '\0' ; ep++ );
             len = (uint)(ep - fmt) + 1 ;
             for ( size = 0, ep = fmt ; (gc = *ep) != '\0' ; 
                ep++ )
                 if ( gc == '%' )
                     size++ ;
             return( len + size * 3 + 1);
         }

         internal static int gatol(char *cp)
         {
             return gatoi( cp );
         }
         internal static int gatoi( char *cp )
             { return wcstol(cp,null,10); }
         internal static char* gitoa( int value, char* str, int radix )
         { return _itow( value, str, radix ); }
         internal static char* gltoa( int value, char* str, int radix )
         { return _ltow( value, str, radix ); }
         /// <summary>
         /// errno is cleared first so that after the call a caller can tell a range error reported
         /// by wcstod from an older one.
         /// </summary>
         internal static double gstrtod( char *cp, char **ep )
         { *_errno() = 0; return wcstod( cp, ep ); }
         internal static uint gstrtoul( char *cp, char **ep, int @base )
         { return wcstoul( cp, ep, @base ); }
         internal static int gstrtol( char *cp, char **ep, int @base )
         { return wcstol( cp, ep, @base ); }
         internal static ulong gstrtoumax( char *cp, char **ep, int @base )
         { return wcstoul( cp, ep, @base ); }
         /// <summary>
         /// Allocates 2 bytes per character plus 4 and copies s with its terminator. It returns
         /// null when malloc fails.
         /// </summary>
         internal static char* gstrdup( char *s )
         {
             char *ep, rp;
             for (ep = s ; *ep != '\0' ; ep++ );
             if ( ( rp = (char *)malloc((uint)((ep - s) * 2 + 4)) ) != null ) 
             {
                 char* tp;
                 char wc;
                 // The copy stores each character before testing it, so the terminator ends up in
                 // the copy.
                 for (tp = rp, wc = *tp = *s; wc != '\0'; tp++, wc = *tp = *(++s));
             } return( rp );
         }

         internal static void dummy(){} 
         internal static uint CurrentThreadId() 
         { 
             return GetCurrentThreadId(); 
         }

        /// <summary>
        /// A non-null result is kept as a saved handle in the map, and null clears the slot.
        /// </summary>
        internal static void SetRequestResult( ThreadMap *map, object result )
        {
            if ( null != result ) { map->result = SaveObject(result); } else map->result = null;
        }

        /// <summary>
        /// An exception is saved with errno set to ECNET, and null clears both fields, so a
        /// successful request leaves no stale error.
        /// </summary>
        internal static void SetRequestException( ThreadMap *map, Exception e )
        {
            if ( null != e ) {
                map->excep = SaveObject(e); map->errno = (int)ERRORS.ECNET; }
            else {
                map->excep = null; map->errno = 0; }
        }

        internal static int _CreateNetThread( sTelsalinInterfaces* sdyalog, void *vp/*ThreadMap*/ )
        {
            // The ThreadSync is reachable from native code only through the handle saved in
            // map->sync. _AbortNetThread releases that handle.
            ThreadSync sync = new ThreadSync( sdyalog, (ThreadMap *)vp );
            ((ThreadMap*)vp)->sync = SaveObject( sync ); 
            return 1;
        }

        internal static int _AbortNetThread( void *vp, int del )  
        {
            // The saved handle is deleted and the map field cleared before Abort runs, so the map
            // never holds a handle to a deleted object. The return value is Abort's.
            object o = DeleteSavedObject( ((ThreadMap*)vp)->sync );
            ((ThreadMap*)vp)->sync = null;
            return ((ThreadSync)o).Abort(del);
        }

        /// <summary>
        /// handles holds len 32-bit handles. On success each slot is overwritten with a 0-based
        /// position, giving the sorted order of the original handles. Errors are returned through
        /// ReturnException, and 0 means success.
        /// </summary>
        internal static int _SortRefArray( sTelsalinInterfaces *sdyalog, void** handles,  uint len, int up )
        {
            try 
            {
                if ( len > 1 ) 
                {
                    object[] objs = new object[len]; 
                    int[] indices = new int[len];
                    Type[] typarray = new Type[2];
                    for ( int i = 0; i < len; i++ ) 
                    {
                        indices[i] = i;
                        objs[i] = GetSavedObject( (void*)((int*)handles)[ i ] );
                    }
                    // The comparison operators are looked up on the type of the first element,
                    // with both parameters of that type.
                    typarray[0] = objs[0].GetType(); 
                    typarray[1] = typarray[0];

                    // When up is non-zero, lt is op_LessThan and gt is op_GreaterThan. When it is
                    // zero they swap, and RefComparer then sorts in descending order.
                    MethodInfo lt = typarray[0].GetMethod( up != 0 ? "op_LessThan" : "op_GreaterThan", typarray  );
                    MethodInfo gt = typarray[0].GetMethod( up == 0 ? "op_LessThan" : "op_GreaterThan", typarray );
                    
                    // Sorting the index array rather than objs leaves the objects in place, so the
                    // result is a permutation. With values {30,10,20} and up set, indices become
                    // {1,2,0}.
                    Array.Sort( indices, new RefComparer( objs, lt, gt ) );
                    // Copies the sorted positions back over the input handles.
                    Marshal.Copy( indices, 0, (IntPtr)handles, (int)len );
                } 
                else if ( 1 == len ) 
                    *(int*)handles = 0;
            } 
            catch ( Exception e ) { return ReturnException( sdyalog, e ); }

            return 0;
        }

         /// <summary>
         /// Returns a saved handle to a new enumerator, or null when the object is not IEnumerable.
         /// </summary>
         internal static void* _EnumeratorCreate( void* handle )
         { 
             object o = GetSavedObject( handle );
             void * r = null;
             if ( o is IEnumerable ) r = SaveObject( ((IEnumerable)o).GetEnumerator() );
             return r;
         }

         internal static int _EnumeratorGetNext( sTelsalinInterfaces *sdyalog, void* handle, LOCALP* lp ) 
         {       
             try 
             {
                 IEnumerator ie = (IEnumerator)GetSavedObject( handle );
                 // At the end of the sequence lp is left unchanged and the result is still 0. A
                 // caller therefore finds the end from lp and not from the return code.
                 if ( ie.MoveNext() ) 
                 { 
                     lp->pock = ObjectToPock( sdyalog, ie.Current );
                 }
             }
             catch ( Exception e  )   { return ReturnException( sdyalog, e ); }
             return 0; // success 
         } 

         /// <summary>
         /// Collects the items left from the enumerator's current position, so calls to
         /// _EnumeratorGetNext beforehand shorten the result.
         /// </summary>
         internal static int _EnumeratorGetAll( sTelsalinInterfaces *sdyalog, void* handle, LOCALP* lp )  
         {
             ArrayList list; 
             IEnumerator ie = (IEnumerator)GetSavedObject( handle );

             list = new ArrayList(16);
             try 
             {
                 while( ie.MoveNext() )
                 { 
                     list.Add( ie.Current );
                 }
             }
             catch ( Exception e )   { return ReturnException( sdyalog, e ); }
             
             // The collected items go to the interpreter as one object array.
             lp->pock  = ObjectToPock( sdyalog, list.ToArray() );
             return 0;    
         }

         /// <summary>
         /// Returns the first child whose name compares equal (case-sensitive) to name. When there
         /// is none it creates and appends one, so every lookup also builds any missing part of the
         /// path.
         /// </summary>
         internal static XmlNode GetChildNode(XmlDocument Doc, XmlNode top, string name )
         {
             //top is given, find the element name if it exists. 
             XmlNodeList children = top.ChildNodes;
             int pos;

             for (pos = 0 ; pos < children.Count ; pos++ ) 
                 if ( 0 ==  string.Compare( children.Item(pos).Name,  name )  )
                     return children.Item(pos);
             
             XmlNode nn = Doc.CreateElement( name );
             top.AppendChild( nn );
             return nn;
         }

         internal static XmlAttribute GetAttribute( XmlNode node, string name )
         {
             return node.Attributes[ name ];
         }

         internal static XmlNode GetConfigurationNode(XmlDocument Doc, string name)
         {
             // Finds or creates configuration, then the named child beneath it.
             return GetChildNode(Doc , GetChildNode(Doc, Doc, "configuration"), name );
         }
 
         /// <summary>
         /// Under system.web the path is configuration/system.web/compilation/compilers. Under any
         /// other root it is configuration/root/compilers, and each missing element is created.
         /// </summary>
         internal static XmlNode GetCompilersNode(XmlDocument Doc, string root)
         { 
             XmlNode node = GetChildNode(Doc, Doc, "configuration");
             XmlNode child = GetChildNode(Doc, node , root );
             if ( 0 == string.Compare( root, "system.web" ) ) 
                 child = GetChildNode(Doc, child, "compilation" );
             return GetChildNode(Doc, child, "compilers" );
         }

         /// <summary>
         /// With a null compiler a new element is made. Appending an attribute whose name is
         /// already present replaces it, and AppendChild on a node already in compilers moves it to
         /// the end, so updating an entry never duplicates it.
         /// </summary>
         internal static int SetCompilerNode( XmlDocument Doc, XmlNode compilers, XmlNode compiler, string extension )
         {
             if ( null == compiler ) 
                 compiler = Doc.CreateElement( "compiler" );

             XmlAttribute language = Doc.CreateAttribute( "language" );
             XmlAttribute ext = Doc.CreateAttribute( "extension" );
             XmlAttribute type = Doc.CreateAttribute( "type" );

             language.Value = "telsalin";
             compiler.Attributes.Append( language );
             ext.Value = extension;
             compiler.Attributes.Append( ext );
             type.Value = "Telsalin.Compiler.TelsalinCodeProvider,dyalogprovider,Version=11.0.1.0,Culture=neutral,PublicKeyToken=eb5ebc232de94dcf";
             compiler.Attributes.Append( type );
             compilers.AppendChild( compiler );
             return 1;
         }

         internal static int AddCompiler( XmlDocument Doc, string root, string ext)
         { 
             XmlNodeList children;
             XmlNode child;
             int pos;

             XmlNode compilers = GetCompilersNode( Doc, root );

             // The loop stops at the first compiler element whose language is telsalin and whose
             // extension equals ext. That element is rewritten, and if there is none a new one is
             // added.
             for (children = compilers.ChildNodes, child = null, pos = 0 ; null == child && pos < children.Count ; pos++ ) 
                 if ( 0 == string.Compare( children.Item(pos).Name,  "compiler" ) ) 
                 {
                     XmlAttribute language;
                     XmlAttribute extension;
                     language = children.Item( pos ).Attributes["language"];
                     extension = children.Item( pos ).Attributes[ "extension" ];
                     if ( 0 == string.Compare( language.Value, "telsalin" ) && 0 == string.Compare( extension.Value, ext ) )
                         child = children.Item( pos ); 
                 }
                    
             SetCompilerNode( Doc, compilers, child, ext );

             return 1;
         }


         /// <summary>
         /// GetCompilersNode's parent under system.web is the compilation element, so debug="true"
         /// is set on compilation, not on system.web.
         /// </summary>
         internal static int SetWebDebug( XmlDocument Doc)
         { 
         XmlNode system_web = GetCompilersNode( Doc, "system.web" ).ParentNode ;

             XmlAttribute debug; 

             debug = system_web.Attributes[ "debug" ]; 
             if ( null == debug ) 
             {
                 debug = Doc.CreateAttribute( "debug" );
                 system_web.Attributes.Append( debug );
             }
             debug.Value = "true"; 
             return 1;
         }

         internal static int SetProcessUserName( XmlDocument Doc)
         { 
         // Finds or creates configuration/system.web/processModel and sets its userName attribute
         // to SYSTEM.
         XmlNode system_web = GetChildNode(Doc, GetChildNode(Doc, Doc, "configuration"), "system.web" ); 
         XmlNode process = GetChildNode(Doc, system_web, "processModel" );

             XmlAttribute user_name; 

             user_name = process.Attributes[ "userName" ]; 
             if ( null == user_name ) 
             {
                 user_name = Doc.CreateAttribute( "userName" );
                 process.Attributes.Append( user_name );
             }
             user_name.Value = "SYSTEM"; 
             return 1;
         }

         /// <summary>
         /// Loads the file, adds entries for .apl and .dws under both system.web and
         /// system.codedom, and saves back to the same path. Any exception propagates to the caller
         /// and nothing is saved.
         /// </summary>
         internal static int AddSupportToConfigFile( string file, int debug )
         { 
             XmlDocument Doc = new XmlDocument();

             Doc.Load( file );

             AddCompiler( Doc, "system.web", ".apl" ); 
             AddCompiler( Doc, "system.web", ".dws" ); 
             AddCompiler( Doc, "system.codedom", ".apl" ); 
             AddCompiler( Doc, "system.codedom", ".dws" ); 

             if ( debug != 0 ) 
             {
                 SetWebDebug( Doc );
                 SetProcessUserName( Doc );
             }
             Doc.Save( file );

             return 1;
         }

         internal static System.IO.FileInfo[] GetInstalledConfigFiles(int is64bit)
         { 
             System.IO.FileInfo[] fi_ = new System.IO.FileInfo[0];
             System.IO.FileInfo[] fi;
             // Only subfolders whose names start with v2 are searched.
             System.IO.DirectoryInfo[] dir = GetNetInstallDir(is64bit).GetDirectories("v2*");
             System.IO.DirectoryInfo[] config;
             System.IO.FileInfo[] file;
             int pos;

             for ( pos = 0 ; pos < dir.Length ; pos++ )  
             { 
                 config = dir[ pos ].GetDirectories( "config" );
                 // A folder counts only if it has a config subfolder that holds machine.config.
                 // The array grows by one for each such file.
                 if ( 1 == config.Length ) 
                 {
                     file = config[0].GetFiles( "machine.config" );
                     if ( 1 == file.Length ) 
                     {     
                         fi = new System.IO.FileInfo[ fi_.Length + 1 ];
                         fi_.CopyTo( fi, 0 );
                         fi[ fi_.Length ] = file[ 0 ];
                         fi_ = fi;
                     }
                 }
             }
             return fi_;
         }

         internal static int _AddAPLSupport(int is64bit)
         {
             int pos;
             System.IO.FileInfo[] fi;
             try 
             {
                 fi = GetInstalledConfigFiles( is64bit );
                 // Files are processed in order. If one fails, the files before it are already
                 // saved, the rest are left alone and 0 is returned.
                 for ( pos = 0 ; pos < fi.Length ; pos++ ) AddSupportToConfigFile( fi[ pos ].FullName, 0 );
             }
             catch ( Exception )
             { return 0; }
            return 1;
         }

         /// <summary>
         /// Works on the 32-bit registry view; AddAPLSupport64 uses the 64-bit view.
         /// </summary>
         internal static int AddAPLSupport(void *hInstall)
         { return _AddAPLSupport(0); }

         internal static int AddAPLSupport64(void *hInstall) 
         { return _AddAPLSupport(1); }

         /////////////////// Control Code...

         internal static int WinFormsGetControlHandle( object o )
         {
             // A non-Control gives 0. For a Control, reading Handle makes the window handle if it
             // does not exist yet, and the pointer is narrowed to int.
             Control c = o as Control;
             return ( c != null )? (int)c.Handle : 0 ;
         }

         internal static void WinForms_Init() 
         { 
             // With ThrowException, exceptions on the UI thread propagate instead of raising the
             // WinForms error dialog. Windows Forms accepts this setting only before the first
             // window is created.
             Application.SetUnhandledExceptionMode( UnhandledExceptionMode.ThrowException );
         }

         internal static void MBox( string s )
         { 
             MessageBox.Show(s);
         }

         /// <summary>
         /// The saved handle is discarded. Saving only keeps the object, and with it the thunks,
         /// from being collected.
         /// </summary>
         internal static int GetDelegateThunks( sTelsalinInterfaces *sdyalog )
         {
             ToTelsalinDelegates obj = new ToTelsalinDelegates( sdyalog );
             SaveObject(obj);
             return obj.thunks;                           
         }

         internal static void* GetDelegate(sTelsalinInterfaces* sdyalog/*function pointers*/)
         {
             // Returns a GCHandle as a raw pointer, which keeps the object alive.
             // GetThunksFromSavedDelegate turns the pointer back into the handle.
             return (void*)(IntPtr)GCHandle.Alloc( new ToTelsalinDelegates( sdyalog ) );
         }
 
         internal static int GetThunksFromSavedDelegate(void* i)
         {
             GCHandle gch = (GCHandle)(IntPtr)i;
             return (gch.Target as ToTelsalinDelegates).thunks;
         }
 
         /// <summary>
         /// GetIUnknownForObject returns a pointer that already holds a reference, which passes to
         /// the caller through ptr. A null pointer gives the non-zero failure code.
         /// </summary>
         internal static int _NetControlGetIUnknown( sTelsalinInterfaces *sdyalog, void* handle, IUnknown **ptr )         
         {             
             void* val;
             IntPtr opaque = Marshal.GetIUnknownForObject( GetSavedObject( handle ) );
             *ptr = (IUnknown*)(val = opaque.ToPointer());
             return (val == null) ? unchecked((int)0x80004005) : 0;
        } 

         /// <summary>
         /// Builds an instance of the named type from the constructor FindMatch picks for args,
         /// then wraps it in a TelsalinControlContainer. It returns the container's handle, with
         /// the inner object's handle through pInner.
         /// </summary>
         internal static void* _NetControlLoad( sTelsalinInterfaces *sdyalog, void *ac, char* name, LOCALP* args, void** pInner ) 
         {
             ConstructorInfo[] cons;
             object base_ = null;
             Type typeinfo;
             void* result = null;     

             typeinfo = _IsType(ac, name);
             *pInner = null;
             if ( typeinfo != null )
                 try 
                 {
                     int index = -1;
                     cons = typeinfo.GetConstructors();
                     index = FindMatch(sdyalog, cons, args, 1 );
                     if ( index >= 0 ) 
                     {
                         object[] arglist = CoerceParameters( sdyalog, cons[index], args );
                         base_ = cons[index].Invoke(arglist);
                     }
                     else throw new MissingMethodException(typeinfo.FullName, ".ctor");
                     // base_ as Control gives null for a type that is not a Control, and the
                     // container then gets null.
                     TelsalinControlContainer dc = new TelsalinControlContainer( base_ as Control );
                     void* ptr = SaveObject(base_);
                     result =  SaveObject(dc);
                     *pInner = ptr;
                 }
                 catch(Exception e) { ReturnException(sdyalog, e); }
            return result;
         }

         //Test whether d is finite

         internal static int IsFinite(double d)
         {
             // _finite returns non-zero for a finite value and 0 for infinities and NaN.
             return _finite(d);
         }

         internal static void debug_print_decf( byte* msg, apldecf128 x ){}
         internal static void debug_decf( apldecf128 *p  ){ apldecf128 value = *p; }
         /// <summary>
         /// Stores context in the thread-local slot that decf_thread_init allocates, so init must
         /// run first.
         /// </summary>
         internal static void decf_thread_set_context( decf_thread_context* context) { TlsSetValue( decfTLSvar, context); }
         [return: MarshalAs(UnmanagedType.U1)]internal static bool decf_thread_init() 
         { if (decf_tls_on == 0) {
             decf_tls_on = 1;
             // The slot is allocated once per process, guarded by decf_tls_on. The return value is
             // false when TlsAlloc returns its failure value.
             decfTLSvar = TlsAlloc();
             if ( decfTLSvar == 0xFFFFFFFF ) return false; 
         } return true; }
         internal static void* tt(uint mp) { return null; }

         /// <summary>
         /// Counts leading zero bits by binary search over halves, quarters and so on, shifting x
         /// left so the tested bits stay at the top. For x = 1 it returns 31, for 0 it returns 32,
         /// and for 0x80000000 it returns 0.
         /// </summary>
         internal static int HighZeroBits(uint x)
         {
             int k = 0;
             if ( 0 == (x & 0xffff0000) )  {  k += 16;  x <<= 16;  }
             if ( 0 == (x & 0xff000000) )  {  k +=  8;  x <<=  8;  }
             if ( 0 == (x & 0xf0000000) )  {  k +=  4;  x <<=  4;  }
             if ( 0 == (x & 0xc0000000) )  {  k +=  2;  x <<=  2;  }
             if ( 0 == (x & 0x80000000) ) {  k++; if ( 0 == (x & 0x40000000) ) return 32;  }
             return k;
         }

         /// <summary>
         /// Returns the number of trailing zero bits and shifts *y right by that many. For an odd
         /// value it returns 0 and leaves *y alone. For 12 it returns 2 and sets *y to 3. For 8,
         /// through the second branch, it returns 3 and sets *y to 1.
         /// </summary>
         internal static int LowZeroBits( uint* y ) 
         {
             int k;
             uint b;
             b = *y;
             // The common case of at most two trailing zeros is handled without the binary search.
             if ( 0 != (b & 0x07) )  
             {
                 if ( 0 == (b & 0x01) )
                 {
                     if ( 0 == (b & 0x02) )
                     {
                         k = 2;  b >>= 2;
                     }
                     else 
                     {
                         k = 1; b >>= 1;
                     }
                 }
                 else 
                     /* odd */
                     return 0;
                 *y = b;
             }
             else 
             {
                 k = 0;
                 if ( 0 == (b & 0xffff) )  {  k = 16;   b >>= 16;  }
                 if ( 0 == (b & 0xff) )  {  k +=  8;  b >>=  8;  }
                 if ( 0 == (b & 0x0f) )  {  k +=  4;  b >>=  4;  }
                 if ( 0 == (b & 0x03) )  {  k +=  2;  b >>=  2;  }
                 // At this point a zero value has collected 31 and becomes 32, and *y is not
                 // written for it.
                 if ( 0 == (b & 0x01) )
                     {  k++; b >>= 1; if ( b == 0 ) return 32; }
                 *y = b;
             }
             return k;
         }

         /// <summary>
         /// With different word counts the result is just the difference of wds, and its sign
         /// orders the numbers. With equal counts the words are compared from the most significant
         /// down, giving -1, 0 or 1.
         /// </summary>
         internal static int CompareBigints(Bigint *a, Bigint *b)
         {
             uint* xa, xa0, xb;
             int i = b->wds;
             int n = a->wds;
             if ( n != i) 
                 return n-i;

             xa0 = &a->x[0];
             xa = xa0 + i;
             xb = &b->x[0] + i;
             for (;;) 
             {
                 if ( *--xa != *--xb )
                     return *xa < *xb ? -1 : 1;
                 if ( xa <= xa0 )
                     break;
             }

             return 0;
         }

         /// <summary>
         /// Takes the top word's leading zero count less 4, less p2 when p2 is positive, masked to
         /// 0–31. A top word of 1 with p2 = 0 gives 27. With p2 = 30 it gives -3 &amp; 31 = 29.
         /// </summary>
         internal static int DivisorShift(Bigint* b, int p2)
         {
             int k;
             k = HighZeroBits(b->x[b->wds - 1] ) - 4 ;
             if ( p2 > 0 )
                 k-=p2;
             return k & 0x1F;
         }
     
         // The .NET thread of an APL thread: serves the requests the APL thread posts
         // to its map until the thread is aborted.
         internal static void SyncServeRequests(sTelsalinInterfaces* sdyalog, ThreadMap* map, void* request, void* result)
         {
             for (;;)
             {
                 // Blocks until the APL thread posts a request to map. The incoming request and
                 // result arguments are not used, as request is overwritten here.
                 request = ((delegate* unmanaged[Cdecl]<ThreadMap*,void*>)sdyalog->sync->WaitRequest)(map);
                 tagNET_FROM_APL* from_apl = (tagNET_FROM_APL*)request;
                 try
                 {
                     // methods is a saved object array and me_idx picks the method. It is invoked
                     // on the saved scanner object with the saved argument array.
                     MethodBase method = (MethodBase)((object[])GetSavedObject(from_apl->methods))[from_apl->me_idx];
                     SetRequestResult(map, method.Invoke(GetSavedObject(from_apl->scanner), (object[])GetSavedObject(from_apl->args)));
                     SetRequestException(map, null);
                 }
                 catch (Exception e1)
                 {
                     // The thrown exception is unwrapped to its inner cause before it is tested or
                     // stored.
                     Exception e = GetInnerException(e1);
                     // An abort clears the result and exception instead of storing the abort as an
                     // error.
                     if (TelsalinNet.Utils.IsThreadAbortException(e)) SyncAbortThread(map); else SetRequestException(map, e);
                 }
                 finally
                 {
                     ((delegate* unmanaged[Cdecl]<ThreadMap*,void>)sdyalog->sync->RequestDone)(map);
                 }
             }
         }

         // The .NET side of an APL thread was aborted during a request: it leaves no result
         internal static void SyncAbortThread(ThreadMap* map)
         {
             // A null map is ignored; otherwise both result and exception are cleared.
             if ( map != null ) { SetRequestResult( map, null ); SetRequestException( map, null ); }
         }

         // Runs the APL function Name (an accessor of PropName, or with no Name the field PropName) of
         // instance idx or class idx_class, one at a time through the interface's critical section: args
         // (null for none, an object[] for several) in, the result converted to RsltType out (null if none)
         internal static object SyncCall(sTelsalinInterfaces* sdyalog, int idx, int idx_class, int thunks, string Name, string PropName, object args, Type RsltType)
         {
             LOCALP rslt;
             char* msg = stackalloc char[256];
             char* name = StringToHGlobal(Name);
             char* prop = StringToHGlobal(PropName);
             // Pointers into args are converted before the lock is taken, so the conversion does
             // not run inside it.
             Pocket* arg = (args == null) ? null : ObjectToPock(sdyalog, args);

             EnterCriticalSection(sdyalog->semap);
             // msg receives up to 256 characters of error text from the interpreter, and the
             // buffer size is passed with it.
             int err = ((delegate* unmanaged[Cdecl]<int, int, int, char*, char*, Pocket*, LOCALP*, char*, int, int>)sdyalog->objects->Call)(thunks, idx, idx_class, name, prop, arg, &rslt, msg, 256);
             LeaveCriticalSection(sdyalog->semap);
             // Both strings are freed before the error check, so an error does not leave them
             // allocated.
             FreeHGlobal(name);
             FreeHGlobal(prop);
             if (err != 0)
                 throw new TelsalinException(err, new string(msg), "", Name ?? PropName);
             // With no result type, or no result returned, the value is null; otherwise it is
             // converted to RsltType.
             return (RsltType == null || rslt.pock == null) ? null : PockToType(sdyalog, rslt.pock, -1, RsltType);
         }

         // Reads the triggered field (Value null) or assigns Value to it (the interpreter runs its trigger)
         internal static object SyncAccessField(sTelsalinInterfaces* sdyalog, int idx, int idx_class, int thunks, string FieldName, object Value, Type FieldType)
         {
             // A null Value always means a read that returns FieldType. A non-null Value is an
             // assignment and returns null.
             return SyncCall(sdyalog, idx, idx_class, thunks, null, FieldName, Value, (Value == null) ? FieldType : null);
         }

         internal static void SyncUnloadDomain(sTelsalinInterfaces* sdyalog, int thunks, char* AppDomainName, char* AssemblyName)
         {
             // Unloading goes through the same critical section as SyncCall, so it never overlaps
             // a call into the interpreter.
             EnterCriticalSection(sdyalog->semap);
             ((delegate* unmanaged[Cdecl]<int, char*, char*, void>)sdyalog->objects->UnloadDomain)(thunks, AppDomainName, AssemblyName);
             LeaveCriticalSection(sdyalog->semap);
         }

         // The flags of the DataTable functions: when given, a vector with the value that stands
         // for DBNull in each column.
         internal static object[] DataTableNulls(sTelsalinInterfaces* sdyalog, LOCALP* flags)
         {
             // Without flags the result is null, and DBNull cells then pass through unchanged.
             return flags->pock != null ? (object[])PockToType(sdyalog, flags->pock, -1, typeof(object[])) : null;
         }

         // The rows of the DataTable as a matrix, a null cell as its column's null value.
         internal static int _GetDataTableContents(sTelsalinInterfaces* sdyalog, void* handle, LOCALP* data, LOCALP* flags)
         {
             try
             {
                 System.Data.DataTable dt = (System.Data.DataTable)GetSavedObject(handle);
                 object[] nulls = DataTableNulls(sdyalog, flags);
                 object[,] m = new object[dt.Rows.Count, dt.Columns.Count];
                 // With nulls given, a DBNull cell in column c becomes nulls[c]: a null in column
                 // 2 with nulls {0,'',-1} becomes -1.
                 for (int r = 0; r < dt.Rows.Count; r++)
                     for (int c = 0; c < dt.Columns.Count; c++)
                         m[r, c] = (nulls != null && dt.Rows[r].IsNull(c)) ? nulls[c] : dt.Rows[r][c];
                 data->pock = ObjectToPock(sdyalog, m);
             }
             catch (Exception e)
             { return ReturnException(sdyalog, e); }
             return 0;
         }

         // Adds the rows of the matrix data to the DataTable or, when data is (matrix rows),
         // replaces the rows of those indices (from 0); each column is converted to its type
         // and a column's null value is stored as DBNull.
         internal static int _SetDataTableContents(sTelsalinInterfaces* sdyalog, void* handle, LOCALP* data, LOCALP* flags)
         {
             try
             {
                 System.Data.DataTable dt = (System.Data.DataTable)GetSavedObject(handle);
                 object[] nulls = DataTableNulls(sdyalog, flags);
                 Pocket* p = data->pock;
                 int[] at = null;
                 // When the type field's bits 4–7 equal 1, data is taken as the pair from the
                 // comment above: items[1] holds the matrix and items[2] the 0-based row indices.
                 if (((p->t >> 4) & 15) == 1)
                 {
                     at = (int[])PockToType(sdyalog, (Pocket*)p->items[2], -1, typeof(int[]));
                     p = (Pocket*)p->items[1];
                 }
                 object[,] m = (object[,])PockToType(sdyalog, p, -1, typeof(object[,]));
                 for (int r = 0; r < m.GetLength(0); r++)
                 {
                     // With indices, matrix row r updates table row at[r] in place, so at {3,0}
                     // writes matrix row 0 into table row 3. Without them, each matrix row becomes
                     // a new row.
                     System.Data.DataRow row = at != null ? dt.Rows[at[r]] : dt.NewRow();
                     // Every table column is filled from the matrix, so the matrix needs at least
                     // as many columns as the table.
                     for (int c = 0; c < dt.Columns.Count; c++)
                     {
                         Type t = dt.Columns[c].DataType;
                         object v = m[r, c];
                         // A cell equal to its column's null value becomes DBNull. A DBNull stays
                         // as it is, and any other value is converted to the column's DataType,
                         // which throws when that cannot be done.
                         row[c] = (nulls != null && IsValue(v, nulls[c])) ? DBNull.Value : v is DBNull ? v : Convert.ChangeType(v, t);
                     }
                     if (at == null) dt.Rows.Add(row);
                 }
             }
             catch (Exception e)
             { return ReturnException(sdyalog, e); }
             return 0;
         }

         // Whether the cell v is the null value n as APL gave it: numbers by value, whatever their type
         static bool IsValue(object v, object n)
         {
             Func<object, bool> number = o => o is bool || o is short || o is int || o is double || o is Dec128;
             // Numbers compare as doubles, so an int 0 matches a double 0.0 and true matches 1.
             return Equals(v, n) || (number(v) && number(n) && Convert.ToDouble(v) == Convert.ToDouble(n));
         }

         // The .NET Framework folder: the registry's InstallRoot, in the 64- or 32-bit view.
         internal static System.IO.DirectoryInfo GetNetInstallDir(int is64bit)
         {
             // Opens the local machine hive in the requested view and reads InstallRoot from the
             // .NETFramework key.
             using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                 is64bit != 0 ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32), key = root.OpenSubKey("SOFTWARE\\Microsoft\\.NETFramework"))
                 return new System.IO.DirectoryInfo((string)key.GetValue("InstallRoot"));
         }
}
