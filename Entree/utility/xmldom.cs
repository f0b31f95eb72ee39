/*
 * Wraps one XmlDocument with a shared cursor: selection and creation methods store the node they
 * find or add in node (and usually oElem), and the helpers without a node argument act on that
 * cursor, so callers select first and edit second. Template preparation expands includes and
 * Repeat blocks, fills SubLists and marks buttons hidden before transformNode renders through
 * XSLT, optionally translating attributes first. Per-session XML cache files live in a directory
 * built from ocm settings. Static tables shared by every instance hold compiled stylesheets and
 * translation and error tables; the latter two reload when their file is newer.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Collections;
using System.Text;
namespace com.entree.utility {

public class xmldom {
  /// <summary>
  /// The cursor most helpers work on. SelectSingleNode, addElem, addComment, setNode and the
  /// overloads taking a node all move it, so any call can change where the next node-less call
  /// lands.
  /// </summary>
  public XmlNode node = null;
  public XmlDocument dom = new XmlDocument();
  public XmlNodeList nodelist = null;
  /// <summary>
  /// Element view of the cursor that getAttr and hasAttr read. SelectSingleNode, setNode and the
  /// node-taking getAttr and hasAttr update it, but addElem and addComment do not, so after addElem
  /// a bare getAttr still reads the previously selected element.
  /// </summary>
  XmlElement oElem;
  /// <summary>
  /// Static tables keyed by file name. Each plain Hashtable and its Synchronized wrapper share the
  /// same storage. The same pairing holds for httrl and htxsl below.
  /// </summary>
  private static Hashtable hterr = new Hashtable();
  private static Hashtable hterrSync = Hashtable.Synchronized(hterr);
  private static Hashtable httrl = new Hashtable();
  private static Hashtable httrlSync = Hashtable.Synchronized(httrl);
  private static Hashtable htxsl = new Hashtable();
  private static Hashtable htxslSync = Hashtable.Synchronized(htxsl);
  private bool bCacheXsl=false;
  private bool bDirectXmlOutput=false;
  /// <summary>
  /// Static, so once any instance's setTrace receives "true" every instance traces; no code here
  /// sets it back to false.
  /// </summary>
  internal static bool isTrace=false;
  /// <summary>
  /// Set by LoadFileDom; path is where the parameterless saveFile writes back to.
  /// </summary>
  public DateTime timeStamp;
  public String path;
  public xmldom() {
  }

  ~xmldom() {
    dom=null;
    node=null;
    oElem=null;
   }
  public void removeNodes(XmlNode n) {
    if (n == null) return;
    // Clearing InnerXml drops every child of n while leaving its attributes in place.
    n.InnerXml="";
   }
  public virtual void setTrace(String trace) {
    if (trace != null) {
      // The comparison ignores case, so "TRUE" also enables tracing; any other value leaves the
      // flag as it was.
      if(trace.ToLower() == "true") isTrace=true;
    }
  }
  private void trace(String s) {
    tools.print(s);
  }
  public virtual System.Xml.XmlNode RootNode() {
      return(dom.DocumentElement);
  }
  public XmlNode loadXML(String xmltext) {
    dom.LoadXml(xmltext);
    return RootNode();
   }//end loadXML
  /// <summary>
  /// Parses the file in a separate xmldom, deep-imports that root into this document, appends it
  /// under n and returns the imported copy; n must belong to this document. A null n returns null
  /// without reading the file.
  /// </summary>
  public virtual System.Xml.XmlNode loadFile(String path,XmlNode n) {
    if(n!=null)
        {
            xmldom tempdom=new xmldom();
            tempdom.loadFile(path);
            XmlNode importedNode=dom.ImportNode(tempdom.dom.DocumentElement,true);
            n.AppendChild(importedNode);
            tempdom=null;
            return(importedNode);
        }
        return(null);
  }
  /// <summary>
  /// Same as the node overload, but the parent is found by XPath from the root, which also moves
  /// the cursor to it. The file is loaded before the lookup, so a missing file throws even when no
  /// parent would match; an empty sElement returns null at once.
  /// </summary>
  public virtual System.Xml.XmlNode loadFile(String path,String sElement) {
      if(!String.Equals(sElement,""))
      {
          XmlNode returndomRoot=null;
          xmldom tempdom=new xmldom();
          tempdom.loadFile(path);
          returndomRoot=selectNode(sElement);
          if(returndomRoot!=null)
          {
              XmlNode importedNode=dom.ImportNode(tempdom.dom.DocumentElement,true);
              returndomRoot.AppendChild(importedNode);
              tempdom=null;
              return(importedNode);
          }
          else
          {
              tempdom=null;
              return(null);
          }
      }
      return(null);
  }
  /// <summary>
  /// Replaces the whole document. Errors from Load propagate; isCache turns them into false, while
  /// readCache lets them through.
  /// </summary>
  public virtual System.Xml.XmlNode loadFile(String path) {
    dom=LoadFileDom(path);
    if (dom == null) throw new com.entree.kernel.EntreeKernelException("enFileNotFound | "+path);
    return RootNode();
  }//end loadFile

   /// <summary>
   /// Loads into the existing dom and records path and last write time. An element's namespace
   /// cannot change in place, so a namespaced root gets its xmlns attribute rewritten and the
   /// document is reparsed from the root's outer XML. That reparse also drops anything outside the
   /// root, such as comments or processing instructions.
   /// </summary>
   internal XmlDocument LoadFileDom(String path) {
           dom.Load(path);
        this.path=path;
        timeStamp=File.GetLastWriteTime(path);

        if(dom.DocumentElement.NamespaceURI!=null && (!dom.DocumentElement.NamespaceURI.Equals("")))
        {
            dom.DocumentElement.RemoveAttribute("xmlns");
            dom.DocumentElement.SetAttribute("xmlns",null);
            dom.LoadXml(dom.DocumentElement.OuterXml);
        }
        return(dom);
    }

  public virtual bool isInitialize() {
   // True when the XPath Content/Form[@initialized='true'], taken relative to the root, matches.
   // As with any selectNode, the cursor moves to the match, or to null when nothing matches.
   return (selectNode("Content/Form[@initialized='true']") == null ? false : true);
  }

  /// <summary>
  /// Looks for the cache file saveCache writes, named sname_GID_AppID from the request arguments.
  /// When found, its root is appended under the node matched by nodename, so a true result also
  /// changes this document. Any exception, including a missing file, yields false.
  /// </summary>
  public virtual Boolean isCache(common ocm, String sname,String nodename) {
        XmlNode nd=null;
        try {
            nd=loadFile(getFileName(ocm,sname+"_"+ocm.argv("_GID")+"_"+ocm.argv("_AppID")),nodename);
            return(nd!=null);
        } catch (Exception ex) {
             return(false);
         }
   } //end isCache

   public void flushCache(common ocm)
   {
   }
   /// <summary>
   /// Deletes files matching _Ly_*_*.xml in sDir, then recurses into each subdirectory. Each call
   /// has its own catch, so a failure inside one subdirectory is logged without stopping its
   /// siblings, while a failure in sDir itself skips the rest of that directory.
   /// </summary>
   private void flushLayoutCache(String sDir) {
      String [] files;
      try {
         files = System.IO.Directory.GetFiles(sDir,"_Ly_*_*.xml");
         foreach (String file in files)
         {
          System.IO.File.Delete(file);

         }
         files = System.IO.Directory.GetDirectories(sDir);
         foreach (String file in files)
         {
          flushLayoutCache(file);

         }
      } catch(Exception ex) {
        tools.printErr(ex,"f.Delete() ");
      }

  } //end flushLayoutCache


  /// <summary>
  /// Skips leading comments and returns the first text child's value. Example:
  /// &lt;a&gt;&lt;!--x--&gt;hi&lt;b/&gt;&lt;/a&gt; gives "hi"; &lt;a&gt;&lt;b/&gt;hi&lt;/a&gt;
  /// gives "" because an element comes first; a null node, or one holding only comments, gives
  /// null. CDATA and whitespace nodes have other node types, so they also give "".
  /// </summary>
  public virtual String getFirstText(XmlNode nd) {
    if(nd!=null) {
        XmlNode first=nd.FirstChild;
        while(first!=null) {
            if(first.NodeType==XmlNodeType.Text)
                return(first.Value);
            else if(first.NodeType==XmlNodeType.Comment) {
                first=first.NextSibling;
            }
            else
                return("");
        }
    }
    return(null);
  }
  /// <summary>
  /// Reads only the cursor's first child, trimmed: &lt;a&gt; hi &lt;/a&gt; gives "hi", while
  /// &lt;a&gt;&lt;b&gt;x&lt;/b&gt;y&lt;/a&gt; gives "x". A null cursor or a childless node gives
  /// "".
  /// </summary>
  private String getValue() {
         try {
            if(node!=null) {
                XmlNode nd=node.FirstChild;
                if(nd!=null) {
                    String s=nd.InnerText;
                    if(s!=null)
                    {
                        if(isTrace) trace(s);
                        return(s.Trim());
                    }
                }
            }
            return("");
         } catch (Exception ex) {
             tools.printErr(ex,"Get node text ");
             return("");
         }
    } //end getValue
  /// <summary>
  /// Works through the cursor: SelectSingleNode stores the match in node and getValue reads it. A
  /// miss sets the cursor to null, so the result is "".
  /// </summary>
  public virtual String getNodeValue(String xpath,XmlNode n) {
        SelectSingleNode(xpath,n);
         return(getValue());
  } //end getNodeValue
  public virtual String getNodeValue(String xpath) {
        SelectSingleNode(xpath,RootNode());
         return(getValue());
  } //end getNodeValue
  public XmlNode selectNode(String xpath,XmlNode n) {
        return(SelectSingleNode(xpath,n));
  }
  public XmlNode selectNode(String xpath) {
        return(SelectSingleNode(xpath,RootNode()));
  } //end selectNode

  /// <summary>
  /// Both cursors are set before the cast. When the match is not an element, for example a text or
  /// attribute XPath, the cast throws, the error is logged and null is returned while node still
  /// holds the match. A null n or a malformed XPath is also logged and returns null.
  /// </summary>
  private XmlNode SelectSingleNode(String xpath, XmlNode n) {
         try {
            node=n.SelectSingleNode(xpath);
            oElem=(XmlElement)node;
            return(node);
         } catch (Exception ex) {
             tools.printErr(ex,"Select node = "+xpath);
             return(null);
         }

    } //end SelectSingleNode

   public virtual XmlNodeList selectNodes(String xpath, XmlNode n) {
       return(SelectNodeList(xpath,n));
   }
   public virtual XmlNodeList selectNodes(String xpath) {
       return(SelectNodeList(xpath,dom.DocumentElement));
   }
   /// <summary>
   /// The result is also stored in nodelist. A bad XPath returns null rather than an empty list.
   /// </summary>
   private XmlNodeList SelectNodeList(String xpath, XmlNode n) {
         try {
            nodelist=n.SelectNodes(xpath);
            return(nodelist);
         } catch (Exception ex) {
             tools.printErr(ex,"Select node list = "+xpath);
             return(null);
         }
    } //end SelectNodeList

  /// <summary>
  /// A null parent returns null and leaves the cursor untouched; otherwise the parent becomes the
  /// cursor before the child is added.
  /// </summary>
  public virtual XmlNode addElem(String sElement, String sValue, XmlNode v)
  {
    if(v!=null)
    {
        node=v;
        return(addElem(sElement,sValue));
    }
    else
        return(null);
  }
  public virtual XmlNode addElem(String sElement, XmlNode v)
  {
    if(v!=null)
    {
        node=v;
        return(addElem(sElement));
    }
    else
        return(null);
  }
  /// <summary>
  /// A null or empty value adds an element with no text. Errors, such as a null cursor, are logged
  /// and give null.
  /// </summary>
  public virtual XmlNode addElem(String psElemName, String value1) {
      try {
        XmlNode newnode;
        newnode=addElem(psElemName);
        if(value1!=null && value1!="")
        {
            newnode.InnerText=value1;
            if(isTrace) trace("value = "+value1);
        }
        return(newnode);
      } catch (Exception  e) {
        tools.printErr(e,"Cannot add Element <"+psElemName+"> = "+value1);
        return(null);
      }
  }
  /// <summary>
  /// The new element has no namespace and becomes the cursor, so successive calls nest:
  /// addElem("a") then addElem("b") yields &lt;a&gt;&lt;b/&gt;&lt;/a&gt; under the starting node.
  /// </summary>
  public XmlNode addElem(String psElemName) {
    try {
         XmlNode x = dom.CreateNode(XmlNodeType.Element,psElemName,"") ;
         node.AppendChild(x) ;
         node=x;
         if(isTrace) trace("add: <"+psElemName+">");
         return(node);
    } catch (Exception  e) {
        tools.printErr(e,"Cannot add <"+psElemName+">");
        return(null);
    }
  }
  public XmlNode addComment( String sComment,XmlNode parent) {
   node=parent;
   return (addComment(sComment));
  }
  /// <summary>
  /// The text is padded with one space on each side, so "note" gives &lt;!-- note --&gt;. The
  /// cursor moves to the comment, so a following node-less addElem tries to append under a comment
  /// and returns null.
  /// </summary>
  public XmlNode addComment( String sComment ) {
    try {
         XmlNode x = dom.CreateNode(XmlNodeType.Comment,"","") ;
         node.AppendChild(x) ;
         node=x;
         x.Value=" "+sComment+" ";
         if(isTrace) trace("add: <!--"+sComment+"-->");
         return(node);
    } catch (Exception  e) {
        tools.printErr(e,"Cannot add <!--"+sComment+"-->");
        return(null);
    }
  }

 /// <summary>
 /// The cast throws for a non-element node; null is accepted and clears both cursors.
 /// </summary>
 public void setNode(XmlNode nd) {
   oElem=(XmlElement)nd;
   node=nd;
 }
 /// <summary>
 /// Replaces the first Text child wherever it sits among the children; when there is none, a new
 /// text node is prepended. Example: &lt;a&gt;&lt;b/&gt;old&lt;/a&gt; becomes
 /// &lt;a&gt;&lt;b/&gt;new&lt;/a&gt;, and &lt;a&gt;&lt;b/&gt;&lt;/a&gt; becomes
 /// &lt;a&gt;new&lt;b/&gt;&lt;/a&gt;. Errors are logged, not thrown.
 /// </summary>
 public virtual void setValue(XmlNode nd,String value1) {
    try {
        if(nd!=null) {
            XmlNode tempNode=nd.FirstChild;
            for(;tempNode!=null;tempNode=tempNode.NextSibling) {
                if(tempNode.NodeType==XmlNodeType.Text) {
                    tempNode.Value=value1;
                    break;
                }
            }
            if(tempNode==null)
                nd.PrependChild(nd.OwnerDocument.CreateTextNode(value1));
            if(isTrace) trace("value = "+value1);
        }
    } catch (Exception e) {
        tools.printErr(e,"Cannot set value = "+value1);
    }

 } //end setValue
 /// <summary>
 /// Unlike setValue, only text reached by skipping leading comments is replaced. If the first
 /// non-comment child is anything else, a new text node goes to the front, because InsertAfter with
 /// a null reference inserts first. Example: &lt;a&gt;&lt;b/&gt;old&lt;/a&gt; becomes
 /// &lt;a&gt;new&lt;b/&gt;old&lt;/a&gt;.
 /// </summary>
 public virtual void setFirstText(XmlNode nd,String text) {
    if(nd!=null) {
        XmlNode first=nd.FirstChild;
        while(first!=null) {
            if(first.NodeType==XmlNodeType.Text) {
                break;
            }
            else if(first.NodeType==XmlNodeType.Comment) {
                first=first.NextSibling;
            }
            else
                first=null;
        }
        if(first==null) {
            first=dom.CreateTextNode(text);
            nd.InsertAfter(first,null);
        }
        else
            first.Value=text;
    }
 } //end setFirstText

 public virtual void removeAttr(String psAttrName, XmlNode n) {
    node=n;
    removeAttr(psAttrName);
 }
 /// <summary>
 /// The local oElem shadows the field, so this does not update the element cursor. A non-element
 /// cursor makes the cast throw, which is logged.
 /// </summary>
 public virtual void removeAttr(String psAttrName) {
     try {
         if(node!=null) {
            XmlElement oElem=(XmlElement)node;
            oElem.RemoveAttribute(psAttrName);
            if(isTrace) trace("remove: "+psAttrName);
         }
     } catch (Exception e) {
        tools.printErr(e,"Cannot remove attribute: "+psAttrName);
     }
  }  // end removeAttr

  /// <summary>
  /// A null nd keeps the current cursor and sets the attribute there. The overload below with a
  /// null node clears the cursor instead and sets nothing.
  /// </summary>
  public virtual void setAttr(String psAttrName, String value1, XmlNode nd) {
    if(nd!=null)
        node=nd;
    setAttr(psAttrName,value1);
  }  //
  public virtual void setAttr(String psAttrName, XmlNode nd) {
    node=nd;
    setAttr(psAttrName,"");
  }  //
  public virtual void setAttr(String psAttrName) {
    setAttr(psAttrName,"");
  }  //
  
  /// <summary>
  /// A null value is stored as an empty attribute; a null cursor makes the call a no-op.
  /// </summary>
  public virtual void setAttr(String psAttrName, String value1) {
     try {
         if(node!=null) {
            XmlElement oElem=(XmlElement)node;
            if(value1==null)
                value1="";
            oElem.SetAttribute(psAttrName,value1);
            if(isTrace) trace("set: "+psAttrName+"="+value1);
         }
     } catch (Exception e) {
        tools.printErr(e,"Cannot set attribute: "+psAttrName+" = "+value1);
     }
  }  // end setAttr

  /// <summary>
  /// Moves both cursors to nd before reading; a null nd makes the read fail, which returns "".
  /// </summary>
  public virtual String getAttr(String psAttrName, XmlNode nd) {
     oElem=(XmlElement)nd;
     node=nd;
     return(getAttr(psAttrName));
  }

  /// <summary>
  /// Reads oElem, not node. A missing attribute gives "", and surrounding spaces are trimmed.
  /// </summary>
  public virtual String getAttr(String psAttrName) {
     try {
        String s=oElem.GetAttribute(psAttrName);
        if(isTrace) trace("get: "+psAttrName+"="+s);
        return(s.Trim());
     } catch (Exception e) {
        tools.printErr(e,"Cannot get attribute: "+psAttrName);
        return("");
     }
  }  // end getAttr
  /// <summary>
  /// Has no try block, so a null oElem throws instead of returning false.
  /// </summary>
  public virtual bool hasAttr(String psAttrName) {
     return(oElem.HasAttribute(psAttrName));
  }  // end hasAttr
  public virtual bool hasAttr(String psAttrName, XmlNode nd) {
     oElem=(XmlElement)nd;
     node=nd;
     return(hasAttr(psAttrName));
  }
   public void removeNode( XmlNode n) {
        node=n;
        removeNode();
    }
    /// <summary>
    /// Detaches the cursor from its parent, and the cursor still refers to the detached node
    /// afterwards. A node without a parent is logged.
    /// </summary>
    public virtual void removeNode() {
         try {
            XmlNode parent=node.ParentNode;
            parent.RemoveChild(node);
         } catch (Exception e) {
            tools.printErr(e,"Cannot remove node");
         }
    } //end removeNode

 public XmlNode addViewCol(XmlNode n, String sValue,String shref) {
     XmlNode nd=addViewCol(n,sValue);
     if(shref!=null) setAttr("href",shref);
     return(nd);
 }
 /// <summary>
 /// Adds a Col child under n with the same text in value and prevalue, e.g. sValue "5" gives
 /// &lt;Col value="5" prevalue="5"/&gt;. The cursor ends on the new Col, which is where the href
 /// overload puts its attribute.
 /// </summary>
 public XmlNode addViewCol(XmlNode n, String sValue) {
    node=n;
    if(sValue==null) sValue="";
    XmlNode nd=addElem("Col");
    setAttr("value",sValue);
    setAttr("prevalue",sValue);
    return(nd);
  }

  /// <summary>
  /// ImportNode deep-copies newnode into this document, so newnode may come from another document.
  /// The original is left untouched and the cursor does not move.
  /// </summary>
  public void insertNode( XmlNode newnode,XmlNode currentNode) {
    currentNode.AppendChild(dom.ImportNode(newnode,true)) ;
  }  // end insertNode
  public XmlNode insertBeforeNode( XmlNode newnode, XmlNode currentNode) {
    return(currentNode.ParentNode.InsertBefore(dom.ImportNode(newnode,true),currentNode)) ;
  } //end insertBeforeNode

 public XmlNode replaceNode( XmlNode newnode) {
     return(replaceNode(newnode,node));
 }  // end replaceNode
 /// <summary>
 /// Inserts a copy before currentNode, then removes currentNode. The returned node is the copy,
 /// while the cursor is left on the removed original.
 /// </summary>
 public XmlNode replaceNode( XmlNode newnode,XmlNode currentNode) {
    XmlNode nd=insertBeforeNode(newnode,currentNode);
    removeNode(currentNode);
    return(nd) ;
  } // end replaceNode

 public XmlNode appendNode( XmlNode newnode) {
     return(appendNode(newnode,node));
 }  // end appendNode
 public XmlNode appendNode( XmlNode newnode,XmlNode currentNode) {
     return(currentNode.AppendChild(dom.ImportNode(newnode,true)));
 }  // end appendNode


 /// <summary>
 /// For each Field with a SubList: tp "xml" replaces the SubList with the first SubList from the
 /// file under ROMEpath/xml named by the SubList's own data attribute (the bare getAttr reads the
 /// element just used for tp). tp "db" hands the SubList to ocm.io.getSubList. Then the row whose
 /// cp or value equals the Field's value gets selected="", and its value is copied into the Field's
 /// cpvalue. The first exception prints its message and returns false.
 /// </summary>
 public virtual bool initSubList(common ocm,bool isNotSetValue) {
        XmlNode sublist,ptr;
        xmldom subform=new xmldom();
        try {
            XmlNodeList fields=selectNodes("//Field[SubList]");
            String tp,value;
            foreach(XmlNode nd in fields) {
                sublist=selectNode("SubList",nd);
                if(sublist!=null) {
                    tp=getAttr("tp",sublist).ToLower();
                    if(tp.Equals("xml")) {
                       subform.loadFile(ocm.Application("ROMEpath")+"xml/"+getAttr("data")+".xml");
                       sublist.ParentNode.ReplaceChild(dom.ImportNode(subform.selectNode("//SubList"),true),sublist);
                    } else if(tp.Equals("db")) {
                        ocm.io.getSubList(sublist);
                    }
                }
                value=getAttr("value",nd);
                if(value!="") {
                    // Picks the XPath quote that the value does not contain: O'Neil gives
                    // [@cp="O'Neil" or @value="O'Neil"], while plain values use single quotes.
                    String q=value.IndexOf('\'')<0?"'":"\"";
                    ptr=selectNode("./SubList/Row[@cp="+q+value+q+" or @value="+q+value+q+"]",nd);
                    if(ptr!=null) {
                        setAttr("selected","",ptr);
                        setAttr("cpvalue",getAttr("value",ptr),nd);
                    }
                }

            }
            subform=null;
            return(true);
        } catch(Exception ex) {
            Console.WriteLine(ex.Message);
            subform=null;
            return(false);
        }
 } //end initSubList
 public virtual bool initTemplate(common ocm, bool hideButton) {
    return(initTemplate(ocm,hideButton,false));
 }



    /// <summary>
    /// includeTemplate marks each Include processed, so a later call skips the ones already
    /// handled.
    /// </summary>
    public void includeSubForm(common ocm) {
        XmlNodeList nl=selectNodes("//Include[not(@processed)]");
        foreach(XmlNode nd in nl) includeTemplate(ocm,nd);
    } //end includeSubForm
    /// <summary>
    /// Loads straight into a fresh XmlDocument, without LoadFileDom's namespace handling. When a
    /// _sub_form Section exists, selectNode has made it the cursor, so timestamp (DateTime.Now as a
    /// Windows file time) and fullpath land on it. The return is that Section, or null when none
    /// matched.
    /// </summary>
    private XmlNode getNode(common ocm,String path) {
        xmldom xml=new xmldom();
        xml.dom.Load(ocm.Application("ROMEpath")+"xml/"+path);
        if(xml.selectNode("//Section[@id='_sub_form']")!=null) {
            xml.setAttr("timestamp",Convert.ToString(DateTime.Now.ToFileTime()));
            xml.setAttr("fullpath",path);
        }
        return(xml.node);
    }
    /// <summary>
    /// Each Repeat's inner XML is copied count times with %item% replaced by 1..count and parsed
    /// under a scratch element. The copies are moved after the Repeat in order, and the Repeat is
    /// removed. Example: count 2 with &lt;F id="a%item%"/&gt; yields &lt;F id="a1"/&gt;&lt;F
    /// id="a2"/&gt;; count 0 just removes the Repeat.
    /// </summary>
    private void repeatItem(common ocm) {
        String s,temps;
        XmlNodeList nl=selectNodes("//Repeat");
        XmlNode n,nd,nd2,nextN;       
        foreach(XmlNode nd1 in nl) {
            s=nd1.InnerXml;
            temps="";
            for(int i=1;i<=ocm.toInt(getAttr("count",nd1));i++)
              temps+=s.Replace("%item%",i.ToString());

            nd=dom.CreateNode(XmlNodeType.Element,"root","");
            nd.InnerXml=temps;
            nd2=nd1;
            nextN=nd.FirstChild;
            // The next sibling is saved first because InsertAfter moves nextN out of the scratch
            // element; nd2 tracks the last inserted node to keep the order.
            while(nextN!=null) {
                n=nextN.NextSibling;
                nd2=nd1.ParentNode.InsertAfter(nextN,nd2);
                nextN=n;
            }
            nd1.ParentNode.RemoveChild(nd1);
        }
    }

 /// <summary>
 /// The order matters: includes come first, so included content also gets Repeat expansion and
 /// SubList filling. Buttons are marked hi="true". In read-only mode that applies to Save when
 /// present, and to Cancel unless ShowCancelButton has the bit for the action (1 _NEW, 2 _OPEN, 4
 /// _EDIT); otherwise it applies to Edit. Example: ShowCancelButton 5 keeps Cancel for _NEW and
 /// _EDIT and hides it for _OPEN.
 /// </summary>
 public virtual bool initTemplate(common ocm, bool isReadOnly,bool noSubList)
 {      
  includeSubForm(ocm);
  repeatItem(ocm);
  ocm.io.initFields(isReadOnly);
  if(!noSubList) initSubList(ocm,noSubList);

  bool flag;
  int i;
  if(isReadOnly) {
      if(selectNode(ocm.getBtn("Save"))!=null) setAttr("hi","true");

      if(selectNode(ocm.getBtn("Cancel"))!=null) {
          flag=true;
          i=ocm.toInt(ocm.Application("ShowCancelButton")) ;
          if(ocm.argv("_Action").Equals("_NEW") && (i&1)!=0 ||
          ocm.argv("_Action").Equals("_OPEN") && (i&2)!=0 ||
          ocm.argv("_Action").Equals("_EDIT") && (i&4)!=0 )
            flag=false;
          if(flag) setAttr("hi","true");
      }
  }
  else if(selectNode(ocm.getBtn("Edit"))!=null)
      setAttr("hi","true");
  // Only positions the cursor: on _TabNum when present, otherwise on the Form.
  if(selectNode("//Form/_TabNum")==null)
      selectNode("//Form");
  // Each sub-form Section with a class attribute gets a userBO built from that class name, and
  // infoPreDispatch receives the Section and its parent's id.
  foreach(XmlNode nd in selectNodes("//Section[@id='_sub_form' and @class != '']"))
  {
        com.entree.kernel.entreeBO bo=new com.entree.kernel.userBO(ocm,getAttr("class",nd));
        bo.infoPreDispatch(nd,getAttr("id",nd.ParentNode));
  }

  if (ocm.io.db!=null) ocm.io.db.rsClose();
  return(true);
 } // end initTemplate
 /// <summary>
 /// Looks up the Include's id among the Class elements of the file named by the entreeXML setting.
 /// On a match it loads ROMEpath/xml/&lt;grandparent id&gt;/&lt;id&gt;.xml, leaving out the
 /// grandparent segment when it is empty, and inserts that file's non-Grid Form children after the
 /// Include.
 /// </summary>
 private void includeTemplate(common ocm, XmlNode t) {
    xmldom wdom=new xmldom();
    wdom.loadFile(ocm.Application("entreeXML"));
    String id=getAttr("id",t);
    // The cursor is the Include here, because getAttr just moved it, so this marks the Include
    // itself, which stays in the document.
    setAttr("processed","true");
    XmlNode nd=wdom.selectNode("//Class[@id='"+id+"']");
    if(nd!=null) {
        String path=wdom.getAttr("class",nd);
        String nodeparentID=wdom.getAttr("id",nd.ParentNode);
        String appname=wdom.getAttr("id",nd.ParentNode.ParentNode);
        if (!appname.Equals("")) appname+="/";

        wdom.loadFile(ocm.Application("ROMEpath")+"xml/"+appname+id+".xml");
    }

    XmlNode holdNode=t.ParentNode;
    XmlNode importNode;
    // Children whose name contains "Grid" are skipped. t advances to each inserted copy so the
    // copies keep their source order.
    foreach(XmlNode nextNd in wdom.selectNodes("//Form/*")) {
        if(nextNd.Name.IndexOf("Grid")<0) {
            importNode=dom.ImportNode(nextNd,true);
            holdNode.InsertAfter(importNode,t);
            t=importNode;
        }
    }
 }// end includeTemplate
 /// <summary>
 /// EnableXslCache "true" turns stylesheet caching on for this instance; nothing here turns it off.
 /// A non-blank session language names an application setting whose value is the translation file,
 /// which is cached and then applied to the document before rendering.
 /// </summary>
 public void transformNode(String stylesheet,TextWriter output,common ocm) {
   
   if(ocm.Application("EnableXslCache").Equals("true"))
       bCacheXsl=true;

    String language=ocm.Session("language");
    if (!language.Trim().Equals("")) {
        preloadTranslationXml(ocm.Application(language));
        translateDom(ocm,ocm.Application(language));
    }
    transformNode(stylesheet,output);
 }
 public void transformNode(String stylesheet, TextWriter output) {
      // Direct output writes the document itself, after restoring every prefix cleared by
      // clearAllNodePrefix, instead of running the stylesheet.
      if (bDirectXmlOutput) {
          restoreAllNodePrefix(null);
          dom.Save(output);
      } else {
          XslTransform xslt = loadXsl(stylesheet);
          xslt.Transform(dom, null, output);
          output.Flush();
      }
 }
 public String transformNode(String stylesheet) {
      TextWriter tw=new StringWriter();
      XslTransform xslt = loadXsl(stylesheet);
      xslt.Transform(dom, null, tw);
      return(tw.ToString());
 }
 public void transformNode(String stylesheet, Stream output) {
    XslTransform xslt = loadXsl(stylesheet);
    xslt.Transform(dom, null,output);
 }

 public virtual String getXML() {
     return(dom.DocumentElement.OuterXml);
 }
 /// <summary>
 /// Appends a sType element with cp=sType under the node matched by NodeName. When db.next()
 /// returns true, addLevel then builds Level children from that position on. Always returns true.
 /// </summary>
 public virtual bool genTree(common ocm, DB db, String NodeName,String sType) {
    addElem(sType,selectNode(NodeName));
    setAttr("cp",sType);
    if(db.next()) addLevel(db,node);
    return(true);
 }// end genTree
 /// <summary>
 /// Each pass of the loop adds one Level under cnode with cp, link and id. A depth greater than the
 /// first one recurses with the last Level as parent, and the recursion returns the depth that
 /// ended it. Example depths 1,2,2,1: A goes under cnode, B and C go under A, then depth 1 comes
 /// back and D is added under cnode. Running out of rows, or any exception, returns -1.
 /// </summary>
 private int addLevel(DB db,XmlNode cnode) {
    int level=-1;
    int nextLevel;
    bool isFirst=true;
    XmlNode levelNode=null;
    try {
        do {
            nextLevel=int.Parse(db.rs("depth"));
            if(isFirst) {
                level=nextLevel;
                isFirst=false;
            }
            else {
                if(nextLevel>level)
                    nextLevel=addLevel(db,levelNode);
                if(nextLevel<level)
                    return(nextLevel);
            }

            node=cnode;
            levelNode=addElem("Level");
            setAttr("cp",db.rs("objname"));
            setAttr("link",db.rs("link"));
            setAttr("id",db.rs("objid").Trim());
        } while(db.next());
        return(-1);
    }  catch (Exception e) {
        return(-1);
    }
 }// end addLevel

 /// <summary>
 /// Cache directory: the xmlCache setting followed by the session token and a slash.
 /// </summary>
 private String getFileName(common ocm) {
     return(ocm.Application("xmlCache")+ocm.Session("token")+"/");
 }
 private String getFileName(common ocm, String s) {
    // Path.GetFileName keeps only the last segment, so s "x/y" gives "y.xml" rather than
    // "_x/y.xml", keeping the file directly in the session directory.
    return(getFileName(ocm)+Path.GetFileName("_"+s+".xml"));
 }


 public virtual void removeCache(common ocm, String xml) {
     try {
         FileInfo temp=new FileInfo(getFileName(ocm,xml));
         temp.Delete();
     } catch(Exception e) {
     }
 }
 /// <summary>
 /// Deletes numbered files from size down to 1: xml "g" with size 3 removes _g3.xml, _g2.xml and
 /// _g1.xml. Errors for each file are ignored.
 /// </summary>
 public virtual void removeCache(common ocm, String xml, int size) {
     for(int i=size;i>0;i--) {
        try {
         FileInfo temp=new FileInfo(getFileName(ocm,xml+i));
         temp.Delete();
        } catch(Exception e) {
        }
     }
 }
 /// <summary>
 /// Unlike removeCache this has no try block, so a missing session directory throws from GetFiles.
 /// </summary>
 public void removeAllCache(common ocm) {
        DirectoryInfo  d=new DirectoryInfo(getFileName(ocm));
        FileInfo[] f=d.GetFiles("*.xml");
        foreach(FileInfo f1 in f) f1.Delete();
 }
 /// <summary>
 /// Copies the cache of the window named by the _window argument to sname, overwriting any existing
 /// copy; nothing happens when that file is absent.
 /// </summary>
 public virtual void copyCache(common ocm,String sname) {
     FileInfo temp=new FileInfo(getFileName(ocm,ocm.argv("_window")));
     if (temp.Exists) temp.CopyTo(getFileName(ocm,sname),true);
 }
 public virtual void readCache(common ocm, String sname) {
     loadFile(getFileName(ocm,sname));
 }
 public virtual void writeCache(common ocm, String file) {
     ProcessWriteCache(ocm,getFileName(ocm,file));
 }
 /// <summary>
 /// Uses the same sname_GID_AppID name that isCache looks for.
 /// </summary>
 public virtual void saveCache(common ocm, String sname) {
     ProcessWriteCache(ocm,getFileName(ocm,(sname+"_"+ocm.argv("_GID")+"_"+ocm.argv("_AppID"))));
 }
 /// <summary>
 /// Creates the session directory on first use and overwrites any existing file, writing UTF-8.
 /// </summary>
 private void ProcessWriteCache(common ocm, String sname) {
     FileInfo oInfo = new FileInfo(sname);
     DirectoryInfo oDir = oInfo.Directory;
     if (!oDir.Exists) System.IO.Directory.CreateDirectory(oInfo.DirectoryName);
     
     StreamWriter oFs = new StreamWriter(sname,false,System.Text.Encoding.UTF8);
     try {
        dom.Save(oFs);
     } finally {
        if (oFs != null) oFs.Close();
     }
 } //end ProcessWriteCache
 /// <summary>
 /// The attribute goes on the matched Element because selectNode made it the cursor.
 /// </summary>
 public  void setElement(String tp,String val) {
   if(selectNode("//Element[@tp='"+tp+"']")!=null)
       setAttr("value",val);
 }
 /// <summary>
 /// Writes back to the file last loaded through loadFile.
 /// </summary>
 public void saveFile() {
    saveFile(path);
 }
 public void saveFile(String sPath) {
     StreamWriter oFs = new StreamWriter(sPath,false,System.Text.Encoding.UTF8);
     try {
        dom.Save(oFs);
     } finally {
        if (oFs != null) oFs.Close();
     }
 }
 /// <summary>
 /// Returns the previous setting so a caller can restore it.
 /// </summary>
 public bool useCacheXsl(bool bFlag) {
    bool bOldFlag=bCacheXsl;
    bCacheXsl=bFlag;
    return bOldFlag;
 }
 /// <summary>
 /// With caching on, one compiled XslTransform per stylesheet path is shared by all instances and
 /// never reloaded. With caching off, every call compiles the stylesheet again.
 /// </summary>
 private XslTransform loadXsl(String stylesheet) {
     XslTransform xslt = null;
     if(bCacheXsl) xslt = (XslTransform)htxsl[stylesheet];
     
     if (xslt == null) {
          xslt = new XslTransform();
          xslt.Load(stylesheet);
          if(bCacheXsl) htxslSync[stylesheet]=xslt;
     }
     return xslt;
 }

 /// <summary>
 /// Only direct Word children with a non-empty code are stored, mapping code to value; a repeated
 /// code keeps the last value. Skipping empty codes keeps the "" bookkeeping key intact.
 /// </summary>
 private void preloadLangWord(xmldom domtrl,XmlNode ndParent,Hashtable ht) {
        if (ndParent != null) {
            String sc;
            for(XmlNode aWord = ndParent.FirstChild;aWord != null; aWord = aWord.NextSibling) {
                if (aWord.Name.Equals("Word")) {
                    sc = domtrl.getAttr("code",aWord);
                    if (!sc.Equals("")) ht[sc] = domtrl.getAttr("value",aWord);
                }
            }
        }
 }

 /// <summary>
 /// The cached table maps word codes to translations and keeps bookkeeping under the key "". That
 /// entry is a nested table whose "" entry is the file's write time and whose "fname|code" entries
 /// hold each Region's words, e.g. "lang.xml|R1". A newer file on disk replaces the entry. A failed
 /// load stores nothing, so the next call tries again.
 /// </summary>
 private void preloadTranslationXml(String fname) {
    if(fname.Equals("")) return;
    
    Hashtable wHT;
    Hashtable htNode;
    DateTime ttc,ttl;
    try {
        ttl = File.GetLastWriteTime(fname);
    } catch (Exception e) {
        ttl = System.DateTime.Now;
    }
    wHT=(Hashtable)httrlSync[fname];
    if(wHT!=null) {
        htNode = (Hashtable) wHT[""];
        ttc = (DateTime) htNode[""];
        if(ttl.CompareTo(ttc)>0) {
            httrlSync.Remove(fname);
            wHT=null;
        }
    }
    if(wHT==null) {
        wHT=new Hashtable();
        htNode=new Hashtable();
        htNode.Add("",ttl);
        wHT.Add("",htNode);
        xmldom subdom=new xmldom();
        try {
            subdom.loadFile(fname);
            XmlNode nd=subdom.selectNode("/Lang");
            preloadLangWord(subdom,nd,wHT);

            //Translate of region level word
            XmlNodeList ndl=subdom.selectNodes("/Lang/Region");
            for(int jj=0;jj<ndl.Count;jj++) {
                nd = ndl.Item(jj);
                Hashtable wHTc=new Hashtable();
                htNode.Add(fname+"|"+subdom.getAttr("code",nd),wHTc);
                preloadLangWord(subdom,nd,wHTc);
            }
            httrlSync.Add(fname,wHT);
        } catch(Exception e) {
            //nothing to do
        }
    }

 }

 /// <summary>
 /// Null means keep the original text: no table, empty text, or no entry for that text.
 /// </summary>
 private String translateUsingHT(Hashtable ht, String s) {
     if(ht==null||s==null||s.Length==0)
         return(null);
     else
         return((String) ht[s]);
 }

 /// <summary>
 /// Translates the title of the Form and of each Element, then cp and cpvalue everywhere, all from
 /// the main table and only on nodes without a translate attribute. Nodes with translate list their
 /// own entries as "attr" or "attr,region" joined by "|". For example, "title|value,R1" translates
 /// title from the main table and value from the R1 region table. A Field's value is left unchanged
 /// when the action is _EDIT or _NEW.
 /// </summary>
 private void translateDom(common ocm, String fname) {
    Hashtable HT=(Hashtable)httrlSync[fname],htl;
    if(HT==null) return;
    
    bool isEdit;
    String tempStr;
    isEdit=ocm.argv("_Action").Equals("_EDIT")||ocm.argv("_Action").Equals("_NEW");
    
    htl=(Hashtable) HT[""];
    foreach(XmlNode nd in selectNodes("/Content/Form[@title != '' and not(@translate)] | //Element[@title != '' and not(@translate)]")) {
         if((tempStr=translateUsingHT(HT,getAttr("title",nd)))!=null)
             setAttr("title",tempStr,nd);
    }
    
    // special for Cp attribute
    foreach(XmlNode nd in selectNodes("//*[@cp != '' and not(@translate) ]")) {
         if((tempStr=translateUsingHT(HT,getAttr("cp",nd)))!=null)
             setAttr("cp",tempStr,nd);
    }
    // special for Cpvalue attribute
    foreach(XmlNode nd in selectNodes("//*[@cpvalue != '' and not(@translate) ]")) {
         if((tempStr=translateUsingHT(HT,getAttr("cpvalue",nd)))!=null)
             setAttr("cpvalue",tempStr,nd);
    }
    
    bool isTitle;
    String[] keys;
    String[] attrs;
    Hashtable subHT;
    foreach(XmlNode nd in selectNodes("//*[@translate]")) {
        isTitle=false;
        keys=getAttr("translate",nd).Split('|');
        foreach(String key in keys) {
            attrs=key.Split(',');
            if (attrs[0].Equals("title")) isTitle = true;
            if (attrs.Length > 1) {
                subHT=(Hashtable) htl[fname+"|"+attrs[1]];
                if(subHT!=null) {
                    if((tempStr=translateUsingHT(subHT,getAttr(attrs[0],nd)))!=null) {
                     if (!attrs[0].Equals("value") || !nd.Name.Equals("Field") || !isEdit)
                        setAttr(attrs[0],tempStr,nd);
                    }
                }
            } else {
                if((tempStr=translateUsingHT(HT,getAttr(attrs[0],nd)))!=null) {
                    
                 //Do not translate value attribute of Field element in edit or new case
                 if (!attrs[0].Equals("value") || !nd.Name.Equals("Field") || !isEdit)
                    setAttr(attrs[0],tempStr,nd);
                }
            }
        }
        
        // An Element whose translate list omits title still gets its title from the main table.
        if(!isTitle && nd.Name.Equals("Element")) {
            if((tempStr=translateUsingHT(HT,getAttr("title",nd)))!=null)
                setAttr("title",tempStr,nd);
        }
    }
}

    /// <summary>
    /// Maps each element child of /Error to its text, keyed by element name, and shares the cached
    /// table with every caller. Bookkeeping sits under "" as in the translation cache, holding the
    /// file's write time, and a newer file triggers a reload. An empty name, an unreadable write
    /// time or any load failure returns null.
    /// </summary>
    public Hashtable loadErrXmlToHT(String fname) {
        if(fname.Equals("")) return null;
        
        Hashtable htError;
        Hashtable htNode;
        DateTime ttc,ttl;
        try {
            ttl = File.GetLastWriteTime(fname);
        } catch (Exception e) {
            return null;
        }
        htError=(Hashtable)hterrSync[fname];
        if(htError!=null) {
            htNode = (Hashtable) htError[""];
            ttc = (DateTime) htNode[""];
            if(ttl.CompareTo(ttc)>0) {
                hterrSync.Remove(fname);
                htError=null;
            }
        }
        
        if(htError==null) {
            htError=new Hashtable();
            htNode=new Hashtable();
            htNode.Add("",ttl);
            htError.Add("",htNode);
            xmldom subdom=new xmldom();
            try {
                subdom.loadFile(fname);
                XmlNode nd=subdom.selectNode("/Error");
                for(XmlNode nd1=nd.FirstChild;nd1!=null;nd1=nd1.NextSibling) {
                    if(nd1.NodeType==XmlNodeType.Element) {
                         htError[nd1.Name]=nd1.InnerText;
                    }
                }
                hterrSync[fname]=htError;
            } catch (Exception e) {
                htError=null;
            }
        }

        return htError;
    }
 #region dom XML namespace handling

    /// <summary>
    /// Recursively clears the prefix of each element whose prefix matches, or of any prefixed
    /// element when prefix is null. The prefix is saved in Ons and the namespace URI in Onu so
    /// restoreNodePrefix can put them back. Returns true when any element changed.
    /// </summary>
    private bool clearNodePrefix(XmlElement ndParent,String prefix) {
        bool flag=false;
        if (ndParent != null && ndParent.NodeType == XmlNodeType.Element) {
            if (ndParent.Prefix != null && ndParent.Prefix.Length > 0) {
                if (prefix == null || ndParent.Prefix.Equals(prefix)) {
                    ndParent.SetAttribute("Ons",ndParent.Prefix);
                    ndParent.SetAttribute("Onu",ndParent.NamespaceURI);
                    ndParent.Prefix="";
                    ndParent.RemoveAttribute("xmlns");
                    ndParent.SetAttribute("xmlns",null);
                    flag=true;
                }
            }
            for(XmlNode nd=ndParent.FirstChild;nd!=null;nd=nd.NextSibling) {
               if(nd.NodeType == XmlNodeType.Element) flag=clearNodePrefix((XmlElement)nd,prefix) || flag;
            }
        }
        return flag;
    }

    public void clearAllNodePrefix(String prefix) {
        // Reparsing the outer XML rebuilds the tree from the rewritten markup, since clearing
        // Prefix alone leaves each element's namespace URI unchanged.
        if (clearNodePrefix(dom.DocumentElement,prefix)) dom.LoadXml(dom.DocumentElement.OuterXml);
    }
    

    /// <summary>
    /// Restores prefixes saved by clearNodePrefix by rewriting the element's outer XML text. The
    /// prefix is added to the start and end tags, and xmlns="" in the start tag is replaced by an
    /// xmlns:prefix declaration unless one is already there. Example with Ons "x" and Onu "urn:a":
    /// &lt;Row a="1" xmlns=""&gt;t&lt;/Row&gt; becomes &lt;x:Row a="1"
    /// xmlns:x="urn:a"&gt;t&lt;/x:Row&gt;. Without xmlns="", Prefix is set directly.
    /// </summary>
    private bool restoreNodePrefix(XmlElement ndParent,String prefix,XmlDocument doc) {
        bool flag=false;
        if (ndParent != null && ndParent.NodeType == XmlNodeType.Element) {
            String sns=ndParent.GetAttribute("Ons");
            if (sns != null && sns.Length > 0) {
                if (prefix == null || sns.Equals(prefix)) {
                    String sns1=ndParent.GetAttribute("Onu");
                    String sns2="";
                    String outerXml=ndParent.OuterXml;
                    int i2=-1;
                    int i1=outerXml.IndexOf(">");
                    if (i1 > 0) {
                        if ((i2=outerXml.LastIndexOf("</"))<=i1) i2=-1;
                        if (outerXml.IndexOf("xmlns:"+sns+"=",0,i1) < 0) sns2="xmlns:"+sns+"=\""+sns1+"\"";
                        i1=outerXml.IndexOf("xmlns=\"\"",0,i1);
                    }
                    if (i1 > 0) {
                        if (i2 > 0) outerXml="<"+sns+":"+outerXml.Substring(1,i1-1)+sns2+outerXml.Substring(i1+8,i2-(i1+8)+2)+sns+":"+outerXml.Substring(i2+2);
                        else outerXml="<"+sns+":"+outerXml.Substring(1,i1-1)+sns2+outerXml.Substring(i1+8);
                        // A root element is reparsed into its own document. Any other element is
                        // parsed in the scratch document, imported and swapped in place of the
                        // original, and ndParent is repointed to the new node before its children
                        // are walked.
                        if (ndParent == ndParent.OwnerDocument.DocumentElement) {
                            XmlDocument doc1=ndParent.OwnerDocument;
                            doc1.LoadXml(outerXml);
                            ndParent=doc1.DocumentElement;
                        } else {
                            doc.LoadXml(outerXml);
                            XmlNode nd1=ndParent.OwnerDocument.ImportNode(doc.DocumentElement,true);
                            ndParent.ParentNode.InsertAfter(nd1,ndParent);
                            ndParent.ParentNode.RemoveChild(ndParent);
                            ndParent=(XmlElement)nd1;
                        }

                    } else ndParent.Prefix=sns;
                    flag=true;
                }
            }
            XmlNode ndWait;
            // The next sibling is captured before recursing because the child may be replaced and
            // detached.
            for(XmlNode nd=ndParent.FirstChild;nd!=null;nd=ndWait) {
                ndWait=nd.NextSibling;
               if(nd.NodeType == XmlNodeType.Element) flag=restoreNodePrefix((XmlElement)nd,prefix,doc) || flag;
            }
        }
        return flag;
    }

    public void restoreAllNodePrefix(String prefix) {
        // One scratch document is reused for every non-root element parsed during the walk.
        XmlDocument doc1=new XmlDocument();
        
        restoreNodePrefix(dom.DocumentElement,prefix,doc1);
    }
    
    public void setDirectXmlOutput(bool flag) {
        bDirectXmlOutput=flag;
    }
   # endregion
    
}//end xmldom
}//end com.entree.utility
