/*
 * Declares an address book demo on NPDisabledFeatureDemo that holds the row layout sizes, a cap of
 * 50 contacts to render, contact data with pictures, and a scroll view.
 */
using UnityEngine;
using VoxelBusters.Utility;

namespace VoxelBusters.NativePlugins.Demo
{
    public class AddressBookDemo : NPDisabledFeatureDemo
    {
        //	Private variables

        private float m_eachRowHeight = 150f;

        private float m_eachColumnWidth;

        private int m_maxContactsToRender = 50;

        private AddressBookContact[] m_contactsInfo;

        private Texture[] m_contactPictures;

        private GUIScrollView m_contactsScrollView;
    }
}
