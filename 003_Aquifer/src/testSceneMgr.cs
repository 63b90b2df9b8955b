/*
 * Reads an animation file picked in the UI and exports a chosen model with it through the
 * ObjExporter singleton. Start hides the loading text, creates folders, fills the animation and
 * model dropdowns and attaches the button listeners. It also sets the shared
 * NodeData.AnimationLoaded flag to false, and exportButton does nothing but log until other code
 * sets that flag true.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using FbxFileUtils;
using UnityEngine.Serialization;

public class testSceneMgr : MonoBehaviour
{
    public GameObject waitingLoadingText;
    public InputField prefixInput;
    public Dropdown ModelSelect;
    public Dropdown AnimSelect;
    public Button ExportButton;
    public Button ReadFileButton;
    public Button UpdateModelButton;
    public Button UpdateFileList;
    public InputField OutputName;
    public InputField OutputPath;
    public Text FileLoaded;
    public Toggle ShowPreview;
    public Text previewText;
    public InputField TakeNameInput;

    public void Start()
    {
        waitingLoadingText.SetActive(false);
        FileUtils.CreateFolders();
        updateFileList();
        // Resetting the flag here blocks export until an animation is loaded in this run.
        NodeData.AnimationLoaded = false;

        ExportButton.onClick.AddListener(exportButton);
        ReadFileButton.onClick.AddListener(readFileButton);
        UpdateFileList.onClick.AddListener(updateFileList);
    }

    public void readFileButton()
    {
        Debug.Log("AnimationLoaded" + NodeData.AnimationLoaded );
        
        int animindex = AnimSelect.value;
        // The leading slash joins the selected file name onto FileUtils.animPath, so selecting
        // "walk.txt" reads animPath + "/walk.txt".
        var animName = "/"+ AnimSelect.options[animindex].text;
        string animPath = FileUtils.animPath + animName;
        ObjExporter.Instance.ReadAnimCurves(animPath);
    }

    public void exportButton()
    {
        if (NodeData.AnimationLoaded)
        {
            var editorpath = FileUtils.editorRootPath + "/" + OutputPath.text;

            string takeName;
            // An empty take box falls back to the default take name below.
            if (string.IsNullOrEmpty(TakeNameInput.text))
            {
                takeName = "Take 001";
            }
            else
            {
                takeName = TakeNameInput.text;
            }

            string fbxName; 
            var modelIndex = ModelSelect.value;
            var modelname =  ModelSelect.options[modelIndex].text;
            
            // This suffixed name only feeds the log; fbxName, built next, is what goes to the
            // exporter.
            string outputName =  OutputName.text;
            if(!string.IsNullOrEmpty(outputName))
            {
                outputName += ".fbx";
            }

            // An empty output name reuses the selected model's file name unchanged; otherwise
            // ".fbx" is appended, so "face" becomes "face.fbx".
            if(string.IsNullOrEmpty(OutputName.text))
            {
                fbxName = ModelSelect.options[modelIndex].text;
            }
            else
            {
                fbxName = OutputName.text + ".fbx";
            }
            Debug.Log(modelname);
            Debug.Log(outputName);

            string modelPath =  FileUtils.modelPath + "/" + modelname;
            Debug.Log(modelPath);
            Debug.Log(editorpath);
            
            string prefix = prefixInput.text;

            // call to export 
            ObjExporter.Instance.TaskOnExportClick(takeName, prefix, modelPath, editorpath, fbxName, "Head", "Neck", "Twist");
        }
        else
        {
            Debug.Log("animation not loaded yet, call ReadFbx and update model");
        }
    }

    public void updateFileList()
    {
        // The inbox is cleared before both dropdowns are rebuilt from the folder listings.
        FileUtils.ClearInbox();
        
        var animFiles = FileUtils.AnimParseList();
        FileUtils.PopulateDropdown(AnimSelect, animFiles);
        
        var modelFiles = FileUtils.ModelParseList();
        FileUtils.PopulateDropdown(ModelSelect, modelFiles);
    }
    
    public void checkIfTestFileExists(string filename)
    {
        // A missing file shows the loading text and writes the example from the bundled resource;
        // a present one just hides the text.
        if (File.Exists(Application.persistentDataPath + "/" + filename))
        {
            Debug.Log("found test file");
            waitingLoadingText.SetActive(false);
        }
        else
        {
            waitingLoadingText.SetActive(true);
            createFileFromTextAsset("textfiles/ExampleFaceAnim");
        }
    }
    
    private void createFileFromTextAsset(string filename)
    {
        TextAsset txtFile = Resources.Load<TextAsset>(filename);
        // Splitting on "\n" with RemoveEmptyEntries drops blank lines, and any "\r" stays at the
        // end of each line.
        var content = txtFile.text.Split(new string[] { "\n" }, System.StringSplitOptions.RemoveEmptyEntries);

        // The output name is fixed, so checkIfTestFileExists only finds this copy when given
        // "ExampleFaceAnim.txt".
        StreamWriter stream = new StreamWriter(Application.persistentDataPath + "/ExampleFaceAnim.txt");

        for (int i = 0; i < content.Length; i++)
        {
            Debug.Log("line is " + content[i]);
            stream.WriteLine(content[i]);
        }
        stream.Close();
        // The loading text is hidden only after the stream is closed.
        waitingLoadingText.SetActive(false);

    }
}
